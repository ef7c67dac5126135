/*
 * Runs Grasshopper toolpath components on a 40 by 20 by 10 box or a flat 40 by 20 plate at height
 * 5. Each test checks output lengths, heights, counts and status text against values worked out
 * from the tool diameter, stepover and step-down inputs. Each test also checks the error message
 * for out-of-range inputs. Components are built and run through the statically imported Host
 * helpers. Inputs given as "@n.Name" take an output of the n-th component in the same run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>3D and surface milling, collision adjustment and kinematic retract, on boxes and planar surfaces.</summary>
    public class SurfaceMillingTests
    {
        /// <summary>
        /// Box spec with corners (0,0,0) and (40,20,10), so slices and offsets in the tests below
        /// come from a 40 by 20 outline and a top at Z 10.
        /// </summary>
        private const string Box = "box:0,0,0,40,20,10";
        /// <summary>
        /// Closed polyline outlining the 40 by 20 rectangle at Z 5, with its first point repeated
        /// to close it.
        /// </summary>
        private const string Plate = "0,0,5;40,0,5;40,20,5;0,20,5;0,0,5";

        /// <summary>
        /// Rounds each length to three decimals so that exact array comparisons tolerate
        /// floating-point noise from offsetting.
        /// </summary>
        private static double[] Lengths(IEnumerable<Curve> curves) => curves.Select(c => Math.Round(c.GetLength(), 3)).ToArray();

        /// <summary>
        /// Passes the name and input strings to C, runs the result and returns the first placed
        /// object, for tests that need only one component.
        /// </summary>
        private static IGH_DocumentObject One(params string[] nameAndArgs) => Run(C(nameAndArgs)).Placed[0];

        [Fact]
        public void BrepClearingInsetsEachSliceByStepover()
        {
            // A stepover of 0.5 on diameter 6 gives a ring spacing of 3.
            var tp = One("Brep Clearing Toolpath", "B=" + Box, "D=6", "SO=0.5", "SD=5");
            // Slices at Z 10 and 5, inset by 3 (not output), then rings every 3: 28x8 and 22x2.
            Assert.Equal(new[] { 72.0, 72, 48, 48 }, Lengths(All<Curve>(tp, "TP")));
            // A stepover of 2 is outside the allowed range of .1 to 1.
            Assert.Contains("Step Over must be between .1 and 1", Messages(One("TPGen", "B=" + Box, "D=6", "SO=2", "SD=5"), GH_RuntimeMessageLevel.Error));
            Assert.Contains("Step Down must be greater than 0", Messages(One("TPGen", "B=" + Box, "D=6", "SO=0.5", "SD=0"), GH_RuntimeMessageLevel.Error));
            // A zero tool gives offsets no shorter than their slice, so none is taken.
            Assert.Empty(Out(One("TPGen", "B=" + Box, "D=0", "SO=0.5", "SD=5"), "TP"));
        }

        [Fact]
        public void RoughingSlicesDownToTheBottomAndOffsetsInward()
        {
            // With step-down 4 from the top at 10, levels fall at 6 and 2, and the bottom at 0 is
            // added because the next level, -2, would pass it.
            var rtg = One("Roughing Toolpath Generator", "B=" + Box, "D=6", "SO=0.5", "SD=4");
            Assert.Equal(new[] { 10.0, 6, 2, 0 }, Out(rtg, "Z").Select(g => ((GH_Number)g).Value).Distinct());
            // Unlike Brep clearing, the first ring inset by the radius 3 is output: 34x14 gives
            // 96, then 28x8 gives 72 and 22x2 gives 48.
            Assert.Equal(new[] { 96.0, 72, 48 }, Lengths(All<Curve>(rtg, "TP")).Take(3));
            Assert.All(All<Curve>(rtg, "TP"), c => Assert.True(c.IsClosed));
        }

        [Fact]
        public void SteppedRoughingOutputsOneRingSetPerLevelAndOnlyWhenAsked()
        {
            var srtg = One("Stepped Roughing Toolpath Generator", "B=" + Box, "D=6", "SO=0.5", "SD=5", "P=true");
            // Three levels each repeat the same 96, 72, 48 ring set, giving nine curves.
            Assert.Equal(new[] { 96.0, 72, 48, 96, 72, 48, 96, 72, 48 }, Lengths(All<Curve>(srtg, "TP")));
            Assert.Empty(Out(One("SRTG", "B=" + Box, "D=6", "SO=0.5", "SD=5", "P=false"), "TP"));
            // An 80 contour is under the length threshold of 100, so its step shrinks to 3 x 0.8.
            Assert.Equal(new[] { 60.8, 41.6, 22.4, 3.2 }, Lengths(All<Curve>(One("SRTG", "B=box:0,0,0,20,20,10", "D=6", "SO=0.5", "SD=10", "P=true"), "TP")).Take(4));
        }

        [Fact]
        public void AdaptiveSlicesSteepRegionsAcrossXAtTheScaledStepover()
        {
            // A negative threshold makes every region steep: vertical slices every 0.5 x 6 = 3 along X.
            var ad = One("Adaptive Toolpath", "Br=" + Box, "A.Th=-45", "SD=5", "SO=0.5", "TD=6");
            var slices = All<Curve>(ad, "TPs");
            // Fourteen distinct start X values fit spacing 3 over the 40 length: 0, 3, … 39.
            Assert.Equal(14, slices.Select(c => Math.Round(c.PointAtStart.X, 6)).Distinct().Count());
            Assert.Equal(13, slices.Count(c => Math.Abs(c.GetLength() - 40) < 1e-6));
            Assert.Contains("Regions: 2 (2 high, 0 low)", Text(ad, "S"));
            // A positive threshold of 45 flips both regions from high to low.
            var shallow = One("Adaptive Toolpath", "Br=" + Box, "A.Th=45", "SD=5", "SO=0.5", "TD=6");
            Assert.Contains("(0 high, 2 low)", Text(shallow, "S"));
            Assert.Contains("Tool Diameter must be above 0.1", Messages(One("AdaptTP", "Br=" + Box, "TD=0.05"), GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void FinishingProjectsParallelPassesAndLinksThemWithHalfCircles()
        {
            // Passes run along the X direction given in V, so each one spans the full 40 length of
            // the box.
            var fin = One("Finishing Toolpath", "B=" + Box, "SO=0.8", "D=6", "V=1,0,0", "O=false", "C=false", "A=true");
            var passes = All<Curve>(fin, "T");
            Assert.Equal(8, passes.Count);
            Assert.All(passes, c => Assert.Equal(40, c.GetLength(), 6));
            // Turning on C adds link curves between passes, so the count must exceed the eight
            // unlinked passes.
            var linked = All<Curve>(One("Finishing", "B=" + Box, "SO=0.8", "D=6", "V=1,0,0", "O=false", "C=true", "A=true"), "T");
            Assert.True(linked.Count > passes.Count);
            Assert.All(linked, c => Assert.True(c.GetLength() > 1));
            Assert.Contains("Stepover must be between 0.1 and 1.0.", Messages(One("Finishing", "B=" + Box, "SO=0", "D=6"), GH_RuntimeMessageLevel.Error));
            // The chamfer endmill's first face is curved; the passes are still offset by the tool radius.
            var plain = All<Curve>(Run(C("Chamfer Endmill"), C("Finishing", "B=@1.Endmill Brep", "SO=0.8", "D=1", "O=false")).Placed[1], "T");
            var offset = All<Curve>(Run(C("Chamfer Endmill"), C("Finishing", "B=@1.Endmill Brep", "SO=0.8", "D=1", "O=true")).Placed[1], "T");
            // With D=1 the radius is 0.5, so each offset pass must start 0.5 lower in Y than the
            // matching plain pass, compared in order.
            Assert.Equal(plain.Select(c => Math.Round(c.PointAtStart.Y - 0.5, 6)), offset.Select(c => Math.Round(c.PointAtStart.Y, 6)));
        }

        [Fact]
        public void RadialFansLinesFromTheCenterOverThePlate()
        {
            var rad = One("Radial Toolpath", "Srf=" + Plate, "TD=6", "SO=0.8");
            var lines = All<Curve>(rad, "RadTp");
            Assert.Equal(34, lines.Count);
            // 17 matches the distance from the plate centre at X 20 to the edge inset by the
            // radius 3 at X 37.
            Assert.Equal(17, lines[0].GetLength(), 3);
            // Every line lies at the plate's height of 5.
            Assert.All(lines, c => Assert.Equal(5, c.PointAtStart.Z, 6));
            Assert.Equal(34, Out(rad, "OpTp").Count);
            // With TD 4 the lines toward the corners end inside the offset outline; all 77 are kept.
            Assert.Equal(77, Out(One("Radial", "Srf=" + Plate, "TD=4", "SO=0.5"), "RadTp").Count);
            // The box is not a flat outline, so the boundary offset fails and an error is
            // reported.
            Assert.Contains("Failed to prepare the offset boundary curve.", Messages(One("Radial", "Srf=" + Box, "TD=6"), GH_RuntimeMessageLevel.Error));
            Assert.Contains("Step over must be between 0.1 and 1.0.", Messages(One("Radial", "Srf=" + Plate, "TD=6", "SO=2"), GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void SpiralIsTrimmedToThePlate()
        {
            // The centre point is given at Z 0, but the trimmed pieces lie on the plate at Z 5, as
            // the last assertion checks.
            var sp = One("SpiralToolpath", "Srf=" + Plate, "CPt=20,10,0", "TD=6", "SO=0.8");
            var pieces = All<Curve>(sp, "SpTp");
            Assert.Equal(6, pieces.Count);
            var box = new BoundingBox(pieces.SelectMany(c => new[] { c.PointAtStart, c.PointAtEnd }));
            // Pieces must stay within the 40 by 20 plate, with a tolerance of 1e-6.
            Assert.True(box.Min.X >= -1e-6 && box.Max.X <= 40 + 1e-6 && box.Min.Y >= -1e-6 && box.Max.Y <= 20 + 1e-6);
            Assert.Equal(5, box.Min.Z, 6);
        }

        [Fact]
        public void IsocurvesRunAcrossTheSurfaceInTheChosenDirection()
        {
            // Passes are spaced TD x SO = 2 across the plate: 21 along Y over its 40 width, 11 along X over its 20.
            var u = One("Isocurve Toolpath", "S=" + Plate, "TD=4", "SO=0.5");
            Assert.Equal(Enumerable.Repeat(20.0, 21), Lengths(All<Curve>(u, "IT")));
            Assert.Equal(Enumerable.Range(0, 21).Select(i => 2.0 * i), All<Curve>(u, "IT").Select(c => Math.Round(c.PointAtStart.X, 6)).OrderBy(x => x));
            // The Cut output reports the shape as text.
            Assert.Equal("Closed Brep", Text(u, "Cut"));
            // D=false switches the passes to the other direction, 40 long and spaced 2 along Y.
            var v = One("Isopaths", "S=" + Plate, "TD=4", "SO=0.5", "D=false");
            Assert.Equal(Enumerable.Repeat(40.0, 11), Lengths(All<Curve>(v, "IT")));
            Assert.Equal(Enumerable.Range(0, 11).Select(i => 2.0 * i), All<Curve>(v, "IT").Select(c => Math.Round(c.PointAtStart.Y, 6)).OrderBy(y => y));
        }

        [Fact]
        public void GeodesicSpiralGrowsFromTheCentroidOnFlatAndClosedSurfaces()
        {
            var flat = Value<Curve>(One("Geodesic Spiral Toolpath", "Srf=" + Plate, "TD=6", "SO=0.8"), "GS");
            Assert.Equal(65.8, flat.GetLength(), 1);
            // The spiral starts at X 20, the centroid of the 40-wide plate.
            Assert.Equal(20, flat.PointAtStart.X, 6);
            // A closed box surface must still give one spiral without errors.
            var onBox = One("GeoSpiral", "Srf=" + Box, "TD=6", "SO=0.8");
            Assert.Empty(Messages(onBox, GH_RuntimeMessageLevel.Error));
            Assert.Single(Out(onBox, "GS"));
        }

        [Fact]
        public void SilhouetteMillingOffsetsAndStepsTheBoundary()
        {
            // With O=0 the path is inset by the radius 3, so 34x14 gives 96 at each level.
            var inside = All<Curve>(One("Silhouette Milling", "C=0,0,0;40,0,0;40,20,0;0,20,0;0,0,0", "TD=6", "O=0", "CD=5", "SD=2"), "TPC");
            Assert.Equal(new[] { 96.0, 96, 96 }, Lengths(inside));
            // Steps of 2 go to -2 and -4, and the last level is clamped to the cut depth of 5.
            Assert.Equal(new[] { -2.0, -4, -5 }, inside.Select(c => Math.Round(c.PointAtStart.Z, 6)));
            Assert.Equal(96, Value<Curve>(One("SilMilling", "C=0,0,0;0,20,0;40,20,0;40,0,0;0,0,0", "TD=6", "O=0"), "TPC").GetLength(), 6); // clockwise
            var round = Value<Curve>(One("SilMilling", "C=0,0,0;40,0,0;40,20,0;0,20,0;0,0,0", "TD=6", "O=2", "menu=Offset Type>Round"), "TPC");
            // The straight sides keep the input's 120, and the four round corners add one full
            // circle of radius 3, which is 6π.
            Assert.Equal(120 + 6 * Math.PI, round.GetLength(), 2);
            var toInput = Value<Curve>(One("SilMilling", "C=0,0,0;40,0,0;40,20,0;0,20,0;0,0,0", "TD=6", "O=1", "CD=5", "menu=Cut Mode>To Input Crv"), "TPC");
            // In To Input Crv mode the pass stays at the input curve's height of 0 despite a cut
            // depth of 5.
            Assert.Equal(0, toInput.PointAtStart.Z, 6);
        }

        [Fact]
        public void SilhouetteBrepMillingOffsetsTheTopViewOutline()
        {
            var passes = All<Curve>(One("Silhouette Brep Milling", "B=" + Box, "TD=6", "O=2", "CD=6", "SD=2.5"), "TPC");
            // Each side moves out by 3, so 46x26 gives 144.
            Assert.Equal(new[] { 144.0, 144, 144 }, Lengths(passes));
            // Step-down 2.5 gives -2.5 and -5, and the last level is clamped to the cut depth of
            // 6.
            Assert.Equal(new[] { -2.5, -5, -6 }, passes.Select(c => Math.Round(c.PointAtStart.Z, 6)));
        }

        [Fact]
        public void IndexingPlaneTransformsTheFollowingMoves()
        {
            var runner = Run(C("Flat Endmill", "D=6"), C("Set Milling GCode Stream", "FR=1000", "Tool=@1.Tool"), C("Set Indexing Plane", "G=@2.Stream", "Pln=10,20,5"),
                             C("Append Milling Toolpaths", "Stream=@3.Stream", "TP=10,20,4;20,20,4"), C("End Milling GCode", "GCode=@4.Stream"),
                             C("Append Milling Toolpaths", "Stream=@2.Stream", "TP=10,20,4;20,20,4"));
            var gcode = Text(runner.Placed[4], "GCode");
            Assert.Contains("; INDEX 3+2 plane: O=(10,20,5)", gcode);
            // The point (20,20,4) minus the plane origin (10,20,5) gives (10,0,-1) in plane
            // coordinates.
            Assert.Contains("G1 X10.00 Y0.00 Z-1.00", gcode);
            // A sibling branch of the same Set Milling stream is neither indexed nor commented.
            var sibling = Value<BaseGCodeSettings>(runner.Placed[5], "Stream").GCode.ToString();
            Assert.DoesNotContain("; INDEX", sibling);
            Assert.Contains("G1 X20.00 Y20.00 Z4.00", sibling);
            var index = Run(C("Flat Endmill", "D=6"), C("Set Milling GCode Stream", "Tool=@1.Tool"), C("Index3+2", "G=@2.Stream", "Pln=10,20,5", "On=false")).Placed[2];
            // With On=false the component only reports the plane origin and does not transform.
            Assert.Equal("Indexing transform disabled. Plane origin: 10, 20, 5", Text(index, "S"));
        }

        [Fact]
        public void CollisionAdjustmentLiftsTheToolOverTheModel()
        {
            // The tool radius is 3, so samples at X 0 to 40 overlap the box's 0 to 40 span, while
            // X -10 and 50 clear it by reaching only -7 and 47.
            var adj = Run(C("Flat Endmill", "D=6", "L=20"), C("Collision Adjustment", "TG=@1.B", "TP=-20,10,5;60,10,5", "M=" + Box, "SS=1", "WS=1", "DC=8")).Placed[1];
            var poly = Value<Curve>(adj, "SP");
            poly.TryGetPolyline(out Polyline pl);
            // Samples every 10 from x=-20: those whose tool overlaps the box rise above its top, the others stay at 5.
            Assert.Equal(new[] { 5.0, 5, 11, 11, 11, 11, 11, 5, 5 }, pl.Select(p => Math.Round(p.Z, 6)));
            // A tool wholly inside the model crosses none of its faces and still rises above it.
            var buried = Run(C("Flat Endmill", "D=6", "L=20"), C("Collision Adjustment", "TG=@1.B", "TP=10,10,-40;30,10,-40", "M=box:0,0,-100,40,20,10", "SS=1", "WS=1", "DC=2")).Placed[1];
            Value<Curve>(buried, "SP").TryGetPolyline(out Polyline lifted);
            Assert.All(lifted, p => Assert.True(p.Z > 10));
            // A step size of 0 is rejected with an error.
            Assert.Contains("Step Size must be greater than zero.", Messages(Run(C("Flat Endmill"), C("Collision Adj", "TG=@1.B", "TP=0,0,0;1,0,0", "M=" + Box, "SS=0")).Placed[1], GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void KinematicRetractLiftsEveryCollidingSampleOfAClosedPath()
        {
            // Builds the retract component on a closed 30 by 20 square at Z 8, whose perimeter is
            // 100, so step 5 gives 21 samples including the repeated end.
            string[] retract(bool run, int step = 5) => C("Kinematic Retract", "C=20,10,8;50,10,8;50,30,8;20,30,8;20,10,8", "O=" + Box, "EM=@1.B", "TP=@1.Tp", "S=" + step, "I=40", "R=" + run, "XY=false", "A=0");
            var kr = Run(C("Flat Endmill", "D=6", "L=20"), retract(true)).Placed[1];
            var pts = Out(kr, "P").Select(g => ((GH_Point)g).Value).ToList();
            Assert.Equal(21, pts.Count);
            // The closed path's start and its repeated end both collide and both rise to the top of the box.
            Assert.True(pts[0].Z >= 10 - 1e-6 && pts[20].Z >= 10 - 1e-6);
            // Sample 10 lies 50 along the path, at (50,30). That is beyond the box's X 40 plus the
            // radius 3, so it stays at 8.
            Assert.Equal(8, pts[10].Z, 6);
            Assert.Single(Out(kr, "AC"));
            // With R=false nothing is run and the AC output stays empty.
            Assert.Empty(Out(Run(C("Flat Endmill", "D=6", "L=20"), retract(false)).Placed[1], "AC"));
            // A step that does not divide the length still samples the path's end: 100 / 7 gives 16 points.
            var uneven = Out(Run(C("Flat Endmill", "D=6", "L=20"), retract(true, 7)).Placed[1], "P").Select(g => ((GH_Point)g).Value).ToList();
            Assert.Equal(16, uneven.Count);
            // Samples at 0, 7, … 98 give 15 points, and the path end at (20,10) is added as the
            // 16th.
            Assert.Equal(new Point3d(20, 10, 0), new Point3d(uneven[15].X, uneven[15].Y, 0));
        }
    }
}
