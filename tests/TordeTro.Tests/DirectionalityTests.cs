/*
 * Checks the direction, undercut, access, support, setup and scoring components on a 20 x 10 x 5
 * box string and on a hand-built C-shaped mesh; the expected values are worked from that mesh's
 * face indices and areas. A mesh is not written as an input string, so PlaceOn sets it as
 * persistent data on input G, and components chained with "@n.Output" then share one Runner.
 * Results are read back through the Host helpers: All for the flat list, Value for a single item,
 * Branch for one path of a tree. In the C, faces 0..11 are cap triangles and 12..19 side quads, so
 * 12 is the bottom, 16 the top bar's underside and 18 the top.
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
    /// <summary>Directionality analysis, setups and supports.</summary>
    public class DirectionalityTests
    {
        /// <summary>
        /// A box 20 x 10 x 5 from the origin, given as an input string.
        /// </summary>
        private const string Box = "box:0,0,0,20,10,5";

        /// <summary>
        /// A C-shaped prism 20 wide (x), 10 deep (y), 10 high (z), open toward +X: a bottom bar z 0..3, a column x 0..5
        /// and a top bar z 7..10. The top bar's underside (z 7, 150) overhangs the bottom bar's top (z 3).
        /// Faces: 12 cap triangles, then one quad per profile edge. Total area 1180.
        /// </summary>
        private static Mesh CShape(bool open = false)
        {
            // The C profile in order around its outline; profile point i becomes vertex i at y 0
            // and vertex 8 + i at y 10.
            var xz = new[] { (0, 0), (20, 0), (20, 3), (5, 3), (5, 7), (20, 7), (20, 10), (0, 10) };
            var mesh = new Mesh();
            foreach (var y in new[] { 0.0, 10.0 })
                foreach (var (x, z) in xz) mesh.Vertices.Add(x, y, z);
            // Six triangles fan the profile, and each is added once per cap.
            var caps = new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 }, new[] { 0, 3, 4 }, new[] { 0, 4, 7 }, new[] { 4, 5, 6 }, new[] { 4, 6, 7 } };
            foreach (var t in caps)
            {
                mesh.Faces.AddFace(t[0], t[1], t[2]);
                // The y 10 copy uses the reverse vertex order, so its normal faces the opposite
                // way to the y 0 cap.
                mesh.Faces.AddFace(8 + t[0], 8 + t[2], 8 + t[1]);
            }
            // Quad i joins profile edge i to edge (i + 1) mod 8 and becomes face 12 + i. The edges
            // of 20, 3, 15, 4, 15, 3, 20 and 10 give areas 200, 30, 150, 40, 150, 30, 200 and 100,
            // which with two caps of 200 - 15 x 4 = 140 each sum to 1180.
            for (int i = 0; i < 8; i++)
            {
                int j = (i + 1) % 8;
                // With i == 6 skipped, the mesh has 19 faces and the last side quad takes index
                // 18.
                if (open && i == 6) continue; // leaves out the top
                mesh.Faces.AddFace(i, 8 + i, 8 + j, j);
            }
            return mesh;
        }

        private static IGH_DocumentObject PlaceOn(Runner runner, Mesh mesh, string name, params string[] args)
        {
            var obj = runner.Place(name, args);
            ((Param_Geometry)Runner.Input(obj, "G")).SetPersistentData(mesh);
            return obj;
        }

        private static IGH_DocumentObject RunOn(Mesh mesh, string name, params string[] args)
        {
            // A fresh Runner, solved once, so RunOn suits a single component; chained tests call
            // PlaceOn on a shared Runner.
            var runner = new Runner();
            var obj = PlaceOn(runner, mesh, name, args);
            runner.Solve();
            return obj;
        }

        private static System.Collections.IList Branch(IGH_DocumentObject obj, string output, int index)
        {
            var tree = Runner.Output(obj, output).VolatileData;
            // index selects the index-th path of the tree in order, not a path by its number.
            return tree.get_Branch(tree.Paths[index]);
        }

        private static double Length(IGH_DocumentObject obj, string output) => Value<Curve>(obj, output).GetLength();

        [Fact]
        public void Classify_by_direction_sorts_the_faces_of_a_box_into_bands()
        {
            // Against D=1,0,1 the +X and +Z faces lie at 45°, -X and -Z at 135° and both Y faces
            // at 90°, with two triangles per face, so four per class.
            var c = Run(C("Classify By Direction", "G=" + Box, "D=1,0,1")).Placed[0];
            Assert.Equal(12, Out(c, "Class").Count);
            Assert.Equal(new[] { 4, 4, 4 }, All<string>(c, "Class").GroupBy(s => s).OrderBy(g => g.Key).Select(g => g.Count()));
            Assert.Equal(new[] { "Perpendicular", "ShallowAligned", "ShallowOpposed" }, All<string>(c, "Class").Distinct().OrderBy(s => s));
            Assert.Equal(new[] { 45.0, 90.0, 135.0 }, All<double>(c, "Ang").Select(a => Math.Round(a, 6)).Distinct().OrderBy(a => a));
        }

        [Fact]
        public void Overlapping_strong_angle_and_band_or_a_zero_direction_are_errors()
        {
            var overlap = Run(C("Classify By Direction", "G=" + Box, "A=50", "P=45")).Placed[0];
            Assert.Contains(Messages(overlap, GH_RuntimeMessageLevel.Error), m => m.StartsWith("Strong angle and perpendicular band overlap"));
            var zero = Run(C("Detect Undercuts", "G=" + Box, "D=0,0,0")).Placed[0];
            Assert.Contains("Direction must be a valid non-zero vector.", Messages(zero, GH_RuntimeMessageLevel.Error));
            // A two-point string gives a curve, which is neither a mesh nor a Brep.
            var curve = Run(C("Find Support Regions", "G=0,0,0;1,0,0")).Placed[0];
            Assert.Contains("Geometry input must be a Mesh or Brep.", Messages(curve, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void Directional_visibility_sees_only_the_top_of_the_C_from_far_above()
        {
            var v = RunOn(CShape(), "Directional Visibility", "O=100");
            var visible = All<int>(v, "VI");
            Assert.Single(visible);
            Assert.Equal(18, visible[0]); // the quad on z = 10
            // Each ray starts 100 above a face's centre. The bottom's ray from z 100 first meets
            // the top at z 10, 90 along; the underside's ray from z 107 meets it after 97; the
            // top's own ray from z 110 reaches it at 100.
            var hits = All<double>(v, "Hit");
            Assert.Equal(90, hits[12], 6);  // the bottom (z = 0) is hidden behind the top
            Assert.Equal(97, hits[16], 6);  // the underside of the top bar (z = 7) too
            Assert.Equal(100, hits[18], 6);
        }

        [Fact]
        public void Detect_undercuts_finds_the_hidden_downward_faces_and_the_menu_drops_occlusion()
        {
            var far = RunOn(CShape(), "Detect Undercuts", "O=100");
            // Faces 12 and 16 are the two downward quads, the bottom and the top bar's underside,
            // and both are hidden from above.
            Assert.Equal(new[] { 12, 16 }, All<int>(far, "UI"));
            Assert.Equal(1.0, All<double>(far, "S")[12], 6);

            // A short ray sees every face, so only the angle rule remains when occlusion is not required.
            var near = RunOn(CShape(), "Detect Undercuts", "O=0.1");
            Assert.Empty(Out(near, "UI"));
            var runner = new Runner();
            // The menu item is toggled on placement; the runner solves twice before the result is
            // read.
            var toggled = PlaceOn(runner, CShape(), "Detect Undercuts", "O=0.1", "menu=Require Occlusion");
            runner.Solve();
            runner.Solve();
            Assert.Equal(new[] { 12, 16 }, All<int>(toggled, "UI"));

            // The toggled setting is written to the component's saved state as RequireOcclusion.
            var chunk = new GH_LooseChunk("component");
            ((GH_Component)toggled).Write(chunk);
            Assert.False(chunk.GetBoolean("RequireOcclusion"));
        }

        [Fact]
        public void Analyze_tool_access_from_above_reaches_the_top_only()
        {
            var a = RunOn(CShape(), "Analyze Tool Access", "O=100");
            Assert.Equal(new[] { 18 }, All<int>(a, "AI"));
            // AR is the top quad's 200 over the whole mesh's 1180.
            Assert.Equal(200.0 / 1180.0, Value<double>(a, "AR"), 9);
            // U holds one flag per face in order; only 12 and 16 are set.
            Assert.Equal(new[] { 12, 16 }, All<bool>(a, "U").Select((u, i) => (u, i)).Where(p => p.u).Select(p => p.i));
        }

        [Fact]
        public void Find_support_regions_counts_both_downward_faces_unless_only_the_build_plate_may_carry_support()
        {
            var all = RunOn(CShape(), "Find Support Regions", "O=100");
            Assert.Equal(new[] { 12, 16 }, All<int>(all, "SI"));
            // The area is 200 for the bottom plus 150 for the underside.
            Assert.Equal(350, Value<double>(all, "Area"), 6);

            var runner = new Runner();
            // With only the build plate allowed, the underside at z 7 drops out and the bottom at
            // z 0 remains.
            var plate = PlaceOn(runner, CShape(), "Find Support Regions", "O=100", "menu=Build Plate Only");
            runner.Solve();
            runner.Solve();
            Assert.Equal(new[] { 12 }, All<int>(plate, "SI"));
            Assert.Equal(200, Value<double>(plate, "Area"), 6);

            // A=90 sits on the edge of the allowed range and is rejected.
            var angle = RunOn(CShape(), "Find Support Regions", "A=90");
            Assert.Contains(Messages(angle, GH_RuntimeMessageLevel.Error), m => m.StartsWith("Support angle must be greater than 90 and less than 180 degrees."));
        }

        [Fact]
        public void Support_regions_cluster_project_and_union_into_footprints()
        {
            var runner = new Runner();
            PlaceOn(runner, CShape(), "Find Support Regions", "O=100");
            var cluster = runner.Place("Cluster Face Regions", "AM=@1.AM", "I=@1.SI");
            var feet = runner.Place("Find Support Footprints", "RM=@2.RM", "D=0,0,1");
            runner.Solve();
            // The two faces do not touch, so they form two regions, of 200 and 150.
            Assert.Equal(2, Value<int>(cluster, "RC"));
            Assert.Equal(new[] { 200.0, 150.0 }, All<double>(cluster, "RA").Select(a => Math.Round(a, 6)));
            // The footprints are projected along +Z onto a plane at Z 0.
            Assert.Equal(0, Value<Plane>(feet, "P").Origin.Z, 9);
            Assert.Equal(new[] { 200.0, 150.0 }, All<double>(feet, "RA").Select(a => Math.Round(a, 6)));
            // The overhang's footprint lies inside the bottom's: the union counts it once.
            Assert.Equal(200, Value<double>(feet, "CA"), 6);
            Assert.Single(Out(feet, "CF"));
        }

        [Fact]
        public void Cluster_face_regions_drops_regions_below_the_minimum_area()
        {
            var runner = new Runner();
            PlaceOn(runner, CShape(), "Find Support Regions", "O=100");
            // A=175 keeps the region of 200 and drops the one of 150.
            var cluster = runner.Place("Cluster Face Regions", "AM=@1.AM", "I=@1.SI", "A=175");
            runner.Solve();
            Assert.Equal(1, Value<int>(cluster, "RC"));
            Assert.Equal(new[] { 12 }, All<int>(cluster, "RI"));
            // The centre of the 20 x 10 bottom face.
            Assert.Equal(new Point3d(10, 5, 0), Value<Point3d>(cluster, "C"));
        }

        [Fact]
        public void Support_pads_expand_the_footprint_and_step_perimeters_inward()
        {
            // A 20 x 10 footprint, perimeter 60, expanded by E=1.
            var pads = Run(C("Generate Support Pad Toolpaths", "F=0,0,0;20,0,0;20,10,0;0,10,0;0,0,0", "P=0,0,0", "E=1", "W=0.5", "N=2")).Placed[0];
            // Round corners add one full circle of radius 1: 60 + 2π.
            Assert.Equal(60 + 2 * Math.PI, Length(pads, "B"), 1);
            // The area grows by the perimeter times 1, plus four quarter circles of radius 1: 200
            // + 60 + π.
            Assert.Equal(200 + 60 + Math.PI, Value<double>(pads, "A"), 1);
            var perimeters = Runner.Output(pads, "P").VolatileData;
            Assert.Equal(2, perimeters.PathCount);
            // A length of 60 + π matches the footprint offset out by 0.5, which is W=0.5 inside
            // the pad edge.
            Assert.Equal(60 + Math.PI, ((GH_Curve)perimeters.get_Branch(perimeters.Paths[0])[0]).Value.GetLength(), 1);
            // A hole in the footprint stays a hole: it shrinks as the pad grows, and its area is taken away.
            var holed = Run(C("Generate Support Pad Toolpaths", "F=0,0,0;40,0,0;40,40,0;0,40,0;0,0,0|10,10,0;30,10,0;30,30,0;10,30,0;10,10,0", "P=0,0,0", "E=1", "W=0.5", "N=2")).Placed[0];
            Assert.Equal(2, Out(holed, "B").Count);
            // The 40 x 40 outline grows to 1600 + 160 + π, while the 20 x 20 hole shrinks by 1 on
            // each side to 18 x 18 and is subtracted.
            Assert.Equal(1600 + 160 + Math.PI - 18 * 18, Value<double>(holed, "A"), 1);
        }

        [Fact]
        public void Support_regions_to_pads_runs_the_whole_support_flow()
        {
            var flow = RunOn(CShape(), "Support Regions To Pads", "O=100", "E=1", "W=0.5", "N=1");
            // The bottom and the underside give two region meshes, and their union is one 20 x 10
            // footprint with a perimeter of 60.
            Assert.Equal(2, Out(flow, "RM").Count);
            Assert.Single(Out(flow, "F"));
            Assert.Equal(60, Length(flow, "F"), 6);
            Assert.Equal(60 + 2 * Math.PI, Length(flow, "B"), 1);
            // N=1 gives a single toolpath branch.
            Assert.Equal(1, Runner.Output(flow, "TP").VolatileData.PathCount);
        }

        [Fact]
        public void Setup_outlines_from_the_open_side_of_the_C_join_into_one_outline_and_step_down()
        {
            var runner = new Runner();
            // From +X the C shows the two bar ends at x 20 and the inner wall at x 5, quads 13, 15
            // and 17.
            PlaceOn(runner, CShape(), "Analyze Tool Access", "D=1,0,0", "O=100");
            var cluster = runner.Place("Cluster Face Regions", "AM=@1.AM", "I=@1.AI");
            var outlines = runner.Place("Extract Setup Outlines", "RM=@2.RM", "D=1,0,0");
            var paths = runner.Place("Generate Setup Boundary Toolpaths", "Outlines=@3.CO", "P=@3.P", "TD=2", "Offset Option=0", "CD=5", "SD=2");
            runner.Solve();
            // The two bar ends (3 x 10) and the inner wall (4 x 10) touch in projection.
            Assert.Equal(3, Value<int>(cluster, "RC"));
            // The outline plane sits at the outermost reached face, x 20.
            Assert.Equal(20, Value<Plane>(outlines, "P").Origin.X, 9);
            // 30 + 40 + 30, the three faces' areas.
            Assert.Equal(100, Value<double>(outlines, "CA"), 6);
            // Projected along X, the faces fill the C's full 10 x 10 side, with a perimeter of 40.
            Assert.Equal(40, Length(outlines, "CO"), 6);
            // Offset Option 0 insets by the tool radius 1, giving 8 x 8 = 32.
            Assert.Equal(32, Length(paths, "OO"), 6);
            // Steps of SD=2 toward CD=5 give 2, 4 and then the final 5.
            Assert.Equal(new[] { 2.0, 4.0, 5.0 }, All<double>(paths, "D"));
            var last = ((GH_Curve)Branch(paths, "TP", 2)[0]).Value;
            // The third level starts 5 in from the plane at x 20, at x 15.
            Assert.Equal(15, last.PointAtStart.X, 6);
        }

        [Fact]
        public void Setup_boundary_toolpaths_reject_an_unknown_offset_option()
        {
            // 5 lies outside the accepted options 0 to 2.
            var paths = Run(C("Generate Setup Boundary Toolpaths", "Outlines=0,0,0;20,0,0;20,20,0;0,20,0;0,0,0", "P=0,0,0", "TD=2", "Offset Option=5")).Placed[0];
            Assert.Contains(Messages(paths, GH_RuntimeMessageLevel.Error), m => m.StartsWith("Offset option must be 0, 1, or 2."));
        }

        [Fact]
        public void Setup_access_to_toolpaths_outlines_the_top_and_offsets_outside()
        {
            var flow = RunOn(CShape(), "Setup Access To Toolpaths", "O=100", "TD=6", "CS=1", "CD=5", "SD=2");
            // The top face, reached from above, sets the plane at Z 10.
            Assert.Equal(10, Value<Plane>(flow, "P").Origin.Z, 9);
            // The top's 20 x 10 outline has a perimeter of 60.
            Assert.Equal(60, Length(flow, "O"), 6);
            // Offset outward by the tool radius 3 with round corners: 60 + 2π x 3.
            Assert.Equal(60 + 6 * Math.PI, Length(flow, "OO"), 1);
            Assert.Equal(new[] { 2.0, 4.0, 5.0 }, All<double>(flow, "D"));
        }

        [Fact]
        public void Score_orientations_ranks_a_box_flat_for_FDM_and_rejects_an_unknown_profile()
        {
            var s = Run(C("Score Orientations", "G=" + Box, "D=1,0,0|0,0,1", "P=fdm", "O=100")).Placed[0];
            Assert.Equal(new[] { 1, 0 }, All<int>(s, "I"));
            // Support free 5/7 x 0.35, support severity 5/7 x 0.25, bed contact 2/7 x 0.25, height 1 x 0.15.
            Assert.Equal(0.65, Value<double>(s, "BS"), 9);
            Assert.StartsWith("Rank 1 (0.65) for FDM.", Text(s, "BRv"));

            var unknown = Run(C("Score Orientations", "G=" + Box, "P=Laser")).Placed[0];
            Assert.Contains(Messages(unknown, GH_RuntimeMessageLevel.Error), m => m.StartsWith("Unknown manufacturing profile 'Laser'"));
        }

        [Fact]
        public void Score_print_orientations_auto_solves_and_checks_the_profile_angles()
        {
            // With no D given, eight candidate directions are auto-solved, matching MC=8.
            var s = Run(C("Score Print Orientations", "G=" + Box, "O=100", "MC=8")).Placed[0];
            Assert.Contains(Messages(s, GH_RuntimeMessageLevel.Remark), m => m.StartsWith("No candidate directions supplied. Auto-solved 8"));
            var best = Value<Vector3d>(s, "BD");
            // The best direction is ±Z, and the height along it is the box's 5.
            Assert.Equal(1, Math.Abs(best.Z), 6);
            Assert.Equal(5, All<double>(s, "H")[0], 6);

            // A=80 is below the range of 90 to 180.
            var bad = Run(C("Score Print Orientations", "G=" + Box, "A=80")).Placed[0];
            Assert.Contains(Messages(bad, GH_RuntimeMessageLevel.Error), m => m.StartsWith("Support angle must be greater than 90 and less than 180 degrees."));
        }

        [Fact]
        public void Score_setup_directions_ranks_the_C_from_above_first()
        {
            // From above: the top (200) is reached, the bottom and the overhang (350) are undercuts; from either side
            // 100 is reached and 100 hidden behind it. Ties keep the candidate order.
            var s = RunOn(CShape(), "Score Setup Directions", "D=0,0,1|1,0,0|-1,0,0", "O=100");
            Assert.Equal(new[] { 0, 1, 2 }, All<int>(s, "I"));
            Assert.Equal(new[] { 200.0, 100.0, 100.0 }, All<double>(s, "AR").Select(r => Math.Round(r * 1180, 6)));
            Assert.Equal(new[] { 350.0, 100.0, 100.0 }, All<double>(s, "UR").Select(r => Math.Round(r * 1180, 6)));
            // The +Z score weights the reached ratio by 0.5 and 0.25, and the share that is not
            // undercut by 0.25.
            Assert.Equal(0.5 * 200 / 1180 + 0.25 * 200 / 1180 + 0.25 * (1 - 350.0 / 1180), Value<double>(s, "BS"), 9);
        }

        [Fact]
        public void Open_geometry_is_analysed_with_a_warning()
        {
            var open = RunOn(CShape(open: true), "Detect Undercuts", "O=100");
            Assert.Contains("Input geometry is open. Undercut detection is most reliable on closed geometry.", Messages(open, GH_RuntimeMessageLevel.Warning));
            // Without the top quad the mesh has 19 faces, and U has one entry for each.
            Assert.Equal(19, Out(open, "U").Count);
        }

        [Fact]
        public void Support_annotator_marks_first_layer_segments_over_the_bottom_face()
        {
            // Two 16-long segments, at z 0.2 and z 4.8 inside the 5-high box, come back as four
            // results of length L=8. The lower two sit 0.2 above the bottom face and the upper two
            // 0.2 below the top.
            var a = Run(C("FDM Support Annotator", "P=2,5,0.2;18,5,0.2|2,5,4.8;18,5,4.8", "G=" + Box, "L=8", "R=2", "N=3")).Placed[0];
            Assert.Equal(new[] { 1.0, 1.0, 0.0, 0.0 }, All<double>(a, "Sup"));
            // Only the first-layer pieces over the bottom face report 180°.
            Assert.Equal(new[] { 180.0, 180.0, 0.0, 0.0 }, All<double>(a, "Ang").Select(d => Math.Round(d, 6)));
            Assert.All(All<double>(a, "Dist"), d => Assert.Equal(0.2, d, 6));
            var first = All<Curve>(a, "S")[0];
            Assert.Equal(8, first.GetLength(), 6);
            // The severity is also stored in the curve's user dictionary.
            Assert.Equal(1.0, Convert.ToDouble(first.UserDictionary["SupportSeverity"]), 6);

            // A segment 5 below the box gives NaN for every distance.
            var far = Run(C("FDM Support Annotator", "P=2,5,-5;18,5,-5", "G=" + Box, "L=8", "R=2")).Placed[0];
            Assert.All(All<double>(far, "Dist"), d => Assert.True(double.IsNaN(d)));
        }
    }
}
