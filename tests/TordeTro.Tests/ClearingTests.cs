/*
 * Drives the clearing, facing, peck and rest-machining components through the shared Host helpers.
 * Each C call names a component and gives its inputs as "name=value" strings, Run places and
 * solves them, and r.Placed keeps them in call order. An "@n.Output" input wires to the n-th
 * component of the same Run, counted from 1, while Placed is indexed from 0. Most checks read
 * curves back as lengths rounded to three places, so each expected list is an exact perimeter
 * worked from the boundary and tool sizes.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using RunComponent;
using TordeTro.Parameters;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>2D milling clearing strategies, each given a counter-clockwise and a clockwise boundary.</summary>
    public class ClearingTests
    {
        /// <summary>
        /// The same 40 x 20 rectangle in both windings, written as semicolon-separated points with
        /// the first point repeated to close it; its perimeter of 120 is where every ring
        /// calculation below starts.
        /// </summary>
        private const string Ccw = "0,0,0;40,0,0;40,20,0;0,20,0;0,0,0";
        private const string Cw = "0,0,0;0,20,0;40,20,0;40,0,0;0,0,0";

        /// <summary>
        /// Casts each output item to a Curve and rounds its length to three decimals, so offset
        /// rings compare equal to whole numbers; the list keeps the output's order.
        /// </summary>
        private static List<double> Lengths(IGH_DocumentObject obj, string output) =>
            Out(obj, output).Select(g => { GH_Convert.CastGoo(g, out Curve c); return System.Math.Round(c.GetLength(), 3); }).ToList();

        private static Curve Single(IGH_DocumentObject obj, string output) => Value<Curve>(obj, output);

        [Fact]
        public void JobsAreRegistered()
        {
            // Every listed name must resolve on the loaded server, so renaming any of these
            // components fails this test.
            var server = Runner.Load();
            foreach (var name in new[] { "2D Clearing — Clipper 2", "Complex 2D Clearing — Clipper 2", "Clearing Options Editor", "Constant-Engagement Clearing", "Packed Chip Clearing", "Peck Cycle", "Peck Clearing", "Rest Areas (2D)", "Trochoidal Clearing", "CurveClearing", "Facer", "Surfacer", "Pocket Clearing", "Rest Machining", "Rest Test", "Clearing Options" })
                Assert.NotNull(server.FindObjectByName(name, false, false));
        }

        [Theory]
        [InlineData(Ccw)]
        [InlineData(Cw)]
        public void InsetClearingsGiveTheSameRingsForBothWindings(string boundary)
        {
            // A tool of 6 is inset by its radius 3, and a stepover of 0.5 x 6 = 3 puts rings at 3,
            // 6 and 9 from the edge; a ring at 12 would need more than the height of 20.
            // "Opt=@3.Options" wires in the Clearing Options Editor, the third component.
            var r = Run(C("2D Clearing", "C=" + boundary, "TD=6", "SD=0.5"),
                        C("Pocket Clearing", "C=" + boundary, "S=2", "Tool Diameter=6", "Depth=4", "SO=0.5"),
                        C("Clearing Options Editor", "SO=0.5"),
                        C("Constant-Engagement Clearing", "B=" + boundary, "Opt=@3.Options", "D=6"),
                        C("Packed Chip Clearing", "R=" + boundary, "D=6", "SO=3"));
            // 40 x 20 inset by 3, 6 and 9 gives 34 x 14, 28 x 8 and 22 x 2, with perimeters 96, 72
            // and 48.
            var rings = new List<double> { 96, 72, 48 };
            Assert.Equal(rings, Lengths(r.Placed[0], "Toolpaths"));
            // A depth of 4 in steps of 2 gives two levels, so Pocket Clearing repeats the three
            // rings: six toolpaths, as its summary reports.
            Assert.Equal(rings.Concat(rings), Lengths(r.Placed[1], "Toolpaths"));
            Assert.StartsWith("Toolpaths: 6\nDepth Levels: 2", Text(r.Placed[1], "Summary"));
            Assert.Equal(rings, Lengths(r.Placed[3], "Passes"));
            Assert.Equal(rings, Lengths(r.Placed[4], "Offset Passes"));
            // Alternate chips run back, so a link spans the gap and the chip: 1 + 8.
            Assert.Contains(9.0, Lengths(r.Placed[4], "Preview Links"));
        }

        [Fact]
        public void CurveClearingGoesOutwardOnAClockwiseCurve()
        {
            // On the counter-clockwise rectangle the rings step inward as in the inset tests; on
            // the clockwise one they step outward.
            var r = Run(C("CurveClearing", "C=" + Ccw, "TD=6", "SD=0.5"), C("CurveClearing", "C=" + Cw, "TD=6", "SD=0.5"));
            Assert.Equal(new List<double> { 96, 72, 48 }, Lengths(r.Placed[0], "Toolpaths"));
            // Outward offsets of 3, 6, 9, 12 and 15 give 46 x 26 up to 70 x 50, so the perimeters
            // run from 144 to 240 in steps of 24.
            Assert.Equal(new List<double> { 144, 168, 192, 216, 240 }, Lengths(r.Placed[1], "Toolpaths"));
        }

        [Fact]
        public void ComplexClearingInsetsTheBoundaryAndGrowsTheHole()
        {
            // A 60 x 40 boundary (perimeter 200) around a 20 x 10 hole (perimeter 60); the
            // boundary is inset and the hole grown by 3, 6 and 9.
            var r = Run(C("Complex 2D Clearing — Clipper 2", "C=0,0,0;60,0,0;60,40,0;0,40,0;0,0,0", "H=20,15,0;20,25,0;40,25,0;40,15,0;20,15,0", "TD=6", "SD=0.5"));
            // Insets of 3 and 6 give 54 x 34 = 176 and 48 x 28 = 152, and the grown holes give 26
            // x 16 = 84 and 32 x 22 = 108. At 9 the grown hole (y 6..34) reaches past the inset
            // boundary (y 9..31) and splits it into two 2 x 22 strips, each 48 long.
            Assert.Equal(new List<double> { 176, 84, 152, 108, 48, 48 }, Lengths(r.Placed[0], "Toolpaths"));
        }

        [Fact]
        public void ToolMistakesGiveTheirMessages()
        {
            // Each component gets one bad input: a tool of 30 (radius 15) cannot fit the 20-high
            // rectangle, then a tool of 0.05, an open three-point curve, a stepover of 1.5, a
            // stepdown of 0.05 and a Facer stepover of 2.
            var r = Run(C("2D Clearing", "C=" + Cw, "TD=30", "SD=0.5"),
                        C("Complex 2D Clearing — Clipper 2", "C=" + Ccw, "TD=0.05", "SD=0.5"),
                        C("2D Clearing", "C=0,0,0;40,0,0;40,20,0", "TD=6", "SD=0.5"),
                        C("CurveClearing", "C=" + Ccw, "TD=6", "SD=1.5"),
                        C("Pocket Clearing", "C=" + Ccw, "S=0.05", "Tool Diameter=6", "Depth=4"),
                        C("Facer", "B=" + Ccw, "TD=6", "SO=2"));
            Assert.Equal("Tool does not fit inside the boundary curve.", Messages(r.Placed[0], GH_RuntimeMessageLevel.Warning).Single());
            Assert.Equal("Tool Diameter must be above 0.1", Messages(r.Placed[1], GH_RuntimeMessageLevel.Error).Single());
            Assert.Equal("Input curve should be closed for correct results.", Messages(r.Placed[2], GH_RuntimeMessageLevel.Warning).Single());
            Assert.Equal("Stepover must be between 0.1 and 1", Messages(r.Placed[3], GH_RuntimeMessageLevel.Error).Single());
            Assert.Equal("Stepdown must be greater than 0.1.", Messages(r.Placed[4], GH_RuntimeMessageLevel.Error).Single());
            Assert.Equal("Stepover must be between 0.1 and 1.", Messages(r.Placed[5], GH_RuntimeMessageLevel.Error).Single());
            // Besides its single message, every component also leaves its first output empty.
            Assert.All(r.Placed, p => Assert.Empty(Out(p, ((GH_Component)p).Params.Output[0].Name)));
        }

        [Fact]
        public void FacerLinksReachTheOuterEndOfBothPasses()
        {
            // The slanted bottom edge gives each pass a different low end; bottom links take the lower one.
            var path = Single(Run(C("Facer", "B=0,0,0;20,-6,0;20,10,0;0,10,0;0,0,0", "TD=6", "SO=0.5")).Placed[0], "Filleted Toolpath");
            // Both bounds lie beyond the boundary's own y range of -6 to 10, so the toolpath
            // reaches outside it on both sides.
            var box = path.GetBoundingBox(true);
            Assert.Equal(-9.6, box.Min.Y, 6);
            Assert.Equal(14.5, box.Max.Y, 6);
            var bottoms = path.ToPolyline(0.001, 0, 0, 0);
            // Flattens the toolpath and looks for a vertex at (12.5, -8.7), a point on the bottom
            // links.
            Assert.Contains(Enumerable.Range(0, bottoms.PointCount).Select(bottoms.Point), p => System.Math.Abs(p.X - 12.5) < 1e-6 && System.Math.Abs(p.Y + 8.7) < 1e-6);
        }

        [Fact]
        public void SurfacerCrossesTheBoxBothWays()
        {
            // A 20 x 10 box with a tool of 10 and a stepover of 0.5 puts the passes 5 apart.
            var s = Run(C("Surfacer", "B=0,0,0;0,10,0;20,10,0;20,0,0;0,0,0", "TD=10", "SO=0.5", "SD=1")).Placed[0];
            // Eight toolpaths in two groups, five of 25 and three of 35, one group for each
            // crossing direction.
            Assert.Equal(new List<double> { 25, 25, 25, 25, 25, 35, 35, 35 }, Lengths(s, "TP"));
            // The point count of 16 is twice the number of toolpaths, and every point sits at Z
            // -1, one stepdown of SD=1 below the boundary at Z 0.
            Assert.Equal(16, Out(s, "P").Count);
            Assert.All(Out(s, "P"), g => { GH_Convert.CastGoo(g, out Point3d p); Assert.Equal(-1, p.Z); });
        }

        [Fact]
        public void OptionsEditorClampsTheModeAndFeedsPeckAndTrochoidalClearing()
        {
            // M=7 lies outside the known modes and is clamped to Peck; the second editor, given
            // M=1, reports ConstEngagement.
            var r = Run(C("Clearing Options Editor", "M=7", "PD=1.5", "RC=2", "TR=2", "TA=5"),
                        C("Peck Clearing", "P=0,0,0;10,0,0;10,5,0", "Opt=@1.Options", "Z=-3", "Z0=0"),
                        C("Trochoidal Clearing", "P=0,0,0;20,0,0", "Opt=@1.Options"),
                        C("Clearing Options Editor", "M=1"));
            var opt = Value<ClearingOptions>(r.Placed[0], "Options");
            Assert.Equal(ClearingMode.Peck, opt.Mode);
            Assert.Equal("ConstEngagement SD=1 SO=0.4", Text(r.Placed[3], "Options"));
            // Each 15 is the 10 + 5 length of the peck path, once per level; 1.5 equals PD, and
            // 3.5 equals 1.5 + 2.
            Assert.Equal(new List<double> { 1.5, 15, 2, 3.5, 15, 2 }, Lengths(r.Placed[1], "Passes"));
            var troch = Single(r.Placed[2], "Trochoids");
            // The trochoids start and end 2 off the straight path, at y 2, matching TR=2.
            Assert.Equal(0, troch.PointAtStart.DistanceTo(new Point3d(0, 2, 0)), 6);
            Assert.Equal(0, troch.PointAtEnd.DistanceTo(new Point3d(20, 2, 0)), 6);
        }

        [Fact]
        public void PeckCycleWritesItsPecksToTheStream()
        {
            // The stream from Set Milling GCode Stream (@2) feeds Peck Cycle, and Peck Cycle's own
            // stream feeds the first End Milling GCode.
            var r = Run(C("Flat Endmill", "D=6"), C("Set Milling GCode Stream", "FR=1000", "SS=12000", "Tool=@1.Tool"),
                        C("Peck Cycle", "GCS=@2.Stream", "P=10,5,0", "DD=2.5", "RH=2", "PD=-1", "D=0.5"),
                        C("End Milling GCode", "GCode=@3.Stream"), C("End Milling GCode", "GCode=@2.Stream"));
            var lines = Text(r.Placed[2], "GCode").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // With PD=-1 the pecks reach Z -1 and -2, then stop at the full depth DD=2.5 instead
            // of going on to -3.
            Assert.Equal(new[] { "G1 X10.00 Y5.00 Z-1.00", "G1 X10.00 Y5.00 Z-2.00", "G1 X10.00 Y5.00 Z-2.50" }, lines.Where(l => l.StartsWith("G1")));
            // One 0.5 dwell, from D=0.5, for each of the three pecks.
            Assert.Equal(3, lines.Count(l => l == "G4 P0.50"));
            Assert.Contains("G1 X10.00 Y5.00 Z-2.50", Text(r.Placed[3], "GCode"));
            Assert.DoesNotContain("G1 X10.00", Text(r.Placed[4], "GCode")); // a sibling of the stream Peck was given
        }

        [Theory]
        [InlineData(Ccw)]
        [InlineData(Cw)]
        public void RestAreasAreTheBandBetweenTheTwoTools(string boundary)
        {
            var rest = Run(C("Rest Areas (2D)", "B=" + boundary, "Rprev=5", "Rcurr=2")).Placed[0];
            // An inset of 5 gives 30 x 10 = 80 and an inset of 2 gives 36 x 16 = 104, the two
            // edges of the band; sorting makes the check independent of output order and winding.
            Assert.Equal(new List<double> { 80, 104 }, Lengths(rest, "R").OrderBy(x => x).ToList());
        }

        [Fact]
        public void RestComponentsCutTheStockAlongThePath()
        {
            // A 40 x 20 x 10 box of stock, a straight path along y 10 at Z -2, and a flat endmill
            // of diameter 6 and length 20 whose profile and tip feed both rest components.
            var r = Run(C("Flat Endmill", "D=6", "L=20"),
                        C("Rest Test", "SM=box:0,0,-10,40,20,0", "TP=5,10,-2;35,10,-2", "TPF=@1.Profile", "CTP=@1.Tip"),
                        C("Rest Machining", "S=box:0,0,-10,40,20,0", "TP=5,10,-2;35,10,-2", "PC=@1.Profile", "CTP=@1.Tip"));
            var start = Value<Brep>(r.Placed[1], "SEC").GetBoundingBox(true);
            var end = Value<Brep>(r.Placed[1], "EEC").GetBoundingBox(true);
            Assert.Equal(3.5, start.Center.X, 6); // each cap faces away from the path
            Assert.Equal(36.5, end.Center.X, 6);
            // The mirrored profile stands across the path: a slot 6 wide, its floor at the tip.
            var slot = Value<Brep>(r.Placed[1], "TCB").GetBoundingBox(true);
            // The slot spans y 7..13 (10 plus or minus the radius 3) and the path's x 5..35, and
            // rises from the tip at -2 by the tool length of 20 to 18.
            Assert.Equal(new Point3d(5, 7, -2), slot.Min);
            Assert.Equal(new Point3d(35, 13, 18), slot.Max);
            var cut = Value<Brep>(r.Placed[2], "TC").GetBoundingBox(true);
            // The cut starts at x 2: the path's start at 5, less the tool radius of 3.
            Assert.Equal(new Point3d(2, 7, -2), cut.Min);
            var floor = new Point3d(20, 10, -2);
            Assert.Equal(0, Value<Brep>(r.Placed[2], "RS").ClosestPoint(floor).DistanceTo(floor), 3); // the slot's floor is now a face of the stock
            Assert.Empty(Messages(r.Placed[2], GH_RuntimeMessageLevel.Error));
        }
    }
}
