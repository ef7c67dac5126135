/*
 * Runs the hotwire foam-cutting and resin components through the shared Host runner. It checks
 * feeds, electrical values, calibration and the saved library, emitted G-code, job validation,
 * resin settings, slice masks and Z motion files. The inline comments derive each expected number
 * from library values and unit conversions, so a change in the library or a formula fails an
 * equality. Files go to GUID-named temporary paths, so each run writes fresh output.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using RunComponent;
using Xunit;
using static TordeTro.Tests.Host;

namespace TordeTro.Tests
{
    /// <summary>Hotwire feeds, electrics, calibration, paths and validation; resin settings and slicing.</summary>
    public class HotwireResinTests
    {
        /// <summary>
        /// A closed 100 by 50 outline that serves as the cutting path and sets the job size for
        /// validation.
        /// </summary>
        private const string Rectangle = "0,0,0;100,0,0;100,50,0;0,50,0;0,0,0";

        [Fact]
        public void FeedRateComesFromTheMaterialLibraryAndThePowerCap()
        {
            var runner = Run(C("Hotwire Feed Rate", "FT=EPS", "TH=50.8"), C("Hotwire Feed Rate", "FT=xps", "TH=25.4", "Pavail=0.01"), C("Hotwire Feed Rate", "FT=Balsa", "TH=10"));
            Assert.Equal(190.5, Value<double>(runner.Placed[0], "FR")); // 0.25 in/s * 25.4 * 60 / 2 in
            Assert.Equal(0.75, Value<double>(runner.Placed[1], "FR")); // 0.01 W * 60 / 0.8 J/mm caps 259.08
            // An unknown foam name is an error and names the library file.
            Assert.Contains("Foam type 'Balsa' was not found in hotwire_materials.json.", Messages(runner.Placed[2], GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void MaterialListsOfferTheLibraryAndSelectFromTheirMenu()
        {
            var runner = Run(C("Hotwire Materials"), C("Hotwire Material Selector", "menu=EPP"));
            // Each list gives a single name: EPS when nothing is chosen and EPP when the menu
            // argument picks it.
            Assert.Equal("EPS", Text(runner.Placed[0], "Hotwire Materials"));
            Assert.Equal("EPP", Text(runner.Placed[1], "Hotwire Material Selector"));
        }

        [Fact]
        public void CurrentAndVoltageFollowOhmsLaw()
        {
            var calc = Run(C("Hotwire Current & Voltage Calculator", "FT=EPS", "WG=24", "HL=600", "F=600")).Placed[0];
            double current = Value<double>(calc, "I"), voltage = Value<double>(calc, "V");
            Assert.True(current > 0);
            Assert.Equal(voltage, current * Value<double>(calc, "Rtot"), 9);
            Assert.Equal(voltage * current, Value<double>(calc, "P"), 6);
            // No planned feed: EPP's base feed, 0.12 in/s = 182.88 mm/min at 1 J/mm, heats 3.048 W into 23.706 ohm of AWG30 over 1 m.
            Assert.Equal(0.35857, Value<double>(Run(C("Hotwire Current & Voltage Calculator", "FT=EPP", "WG=30", "HL=1000")).Placed[0], "I"), 5);

            var bad = Run(C("Hotwire Current & Voltage Calculator", "FT=EPS", "WG=99", "HL=600")).Placed[0];
            Assert.Contains("Invalid wire gauge '99'.", Messages(bad, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void EnergyCalibrationTakesFeedsOrDistancesAndTimesAndSaves()
        {
            var json = Path.Combine(Path.GetTempPath(), "hotwire-" + Guid.NewGuid().ToString("N") + ".json"); // no file yet
            // The first calibration uses feeds: 50 W × 60 / 1000 = 3 and 30 × 60 / 500 = 3.6 J/mm.
            // The second uses distances over times, 500 mm in 30 s and 600 mm in 60 s, which give
            // 50 × 60 / 1000 = 3 and 20 × 60 / 600 = 2 J/mm.
            var runner = Run(
                C("Hotwire Energy Calibration", "F=1000|500", "P=50|30", "Pt=40", "Mat=EPS", "Save=true", "Path=" + json),
                C("Hotwire Energy Calibration", "D=500|600", "T=30|60", "P=50|20"));
            Assert.Equal(3.3, Value<double>(runner.Placed[0], "E'"), 9);      // mean of 3 and 3.6 J/mm
            // The recommended feed at Pt 40 W is 40 × 60 / 3.3 mm/min.
            Assert.Equal(40 * 60 / 3.3, Value<double>(runner.Placed[0], "Frec"), 9);
            // The new file starts from the shipped library, so EPS keeps its base feed and the other foams stay.
            var saved = JObject.Parse(File.ReadAllText(json))["materials"];
            Assert.Equal(new[] { "EPS", "XPS", "EPP" }, saved.Select(m => (string)m["name"]));
            Assert.Equal(3.3, (double)saved[0]["energyPerMM"], 9);
            Assert.Equal(0.25, (double)saved[0]["baseFeedRate"]);
            Assert.Equal(2.5, Value<double>(runner.Placed[1], "E'"), 9);      // 1000 and 600 mm/min
        }

        [Fact]
        public void TwoDimensionalCurveSlowsAtCorners()
        {
            var curve = Run(C("2D Hotwire Curve", "C=" + Rectangle, "F=300")).Placed[0];
            var lines = Out(curve, "GL").Select(g => g.ToString()).ToList();
            // After the first three lines, the move to the first corner runs at F210, which is 0.7
            // of the 300 requested.
            Assert.Equal(new[] { "G01 X0.00 Y0.00 Z0.00 F300", "G01 X100.00 Y0.00 Z0.00 F210" }, lines.Skip(3).Take(2));
            Assert.Contains("Slowed Corners: 3", Text(curve, "S"));
        }

        [Fact]
        public void FourAxisSamplesBothSidesInStep()
        {
            // Both sides are sampled in step, so the left point at X 75 pairs with the right at X
            // 60, each three quarters along its 100 and 80 long first edge.
            var hw = Run(C("Hotwire 4-Axis", "L=0,0,0;100,0,0;100,50,0", "R=0,0,0;80,0,0;80,40,0", "N=5")).Placed[0];
            Assert.Contains("G01 X75.00 Y0.00 Z0.00 F1000", Text(hw, "GL"));
            Assert.Contains("; L: G01 X75.00 Y0.00 Z0.00 F1000\n; R: G01 X60.00 Y0.00 Z0.00 F1000".Replace("\n", Environment.NewLine), Text(hw, "G"));
        }

        [Fact]
        public void ValidationChecksWorkAreaAndPairs()
        {
            var runner = Run(
                C("Validate Hotwire Job", "L=" + Rectangle, "F=300"),
                C("Validate Hotwire Job", "L=" + Rectangle, "R=0,0,0;10,0,0|0,0,0;0,10,0", "F=300", "WX=80"));
            Assert.True(Value<bool>(runner.Placed[0], "V"));
            var failed = runner.Placed[1];
            Assert.False(Value<bool>(failed, "V"));
            var issues = Out(failed, "I").Select(g => g.ToString()).ToList();
            Assert.Contains(issues, i => i.Contains("Job X size 100 exceeds work area X 80."));
            Assert.Contains(issues, i => i.Contains("4-axis curve counts differ: left 1, right 2."));
        }

        [Fact]
        public void ResinSettingsTravelThroughTheirParameter()
        {
            // @1.Set passes the settings object into the parameter component, whose text shows
            // resolution, bed size and dz.
            var runner = Run(C("Set Resin Settings", "BX=120", "BY=68", "RX=1920", "RY=1080", "dz=0.025"), C("Resin Settings", "Resin=@1.Set"));
            Assert.Equal("1920x1080 px, 120x68 mm, dz=0.025 mm", Text(runner.Placed[1], "Resin Settings"));
        }

        [Fact]
        public void SliceMasksLeaveHolesOpen()
        {
            // A square ring, 30 wide with a 10 wide hole, 3 high: its section has an inner loop.
            var ring = new Rhino.Geometry.Mesh();
            double[] outer = { 5, 35 }, inner = { 15, 25 };
            // Vertices 0-3 are the outer bottom, 4-7 the inner bottom, 8-11 the outer top and
            // 12-15 the inner top; each square goes (0,0), (1,0), (1,1), (0,1).
            foreach (var z in new[] { 0.0, 3.0 })
                foreach (var s in new[] { outer, inner })
                    foreach (var (x, y) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                        ring.Vertices.Add(s[x], s[y], z);
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                ring.Faces.AddFace(i, j, 4 + j, 4 + i);            // bottom
                ring.Faces.AddFace(8 + i, 8 + j, 12 + j, 12 + i);  // top
                ring.Faces.AddFace(i, j, 8 + j, 8 + i);            // outer wall
                ring.Faces.AddFace(4 + i, 4 + j, 12 + j, 12 + i);  // inner wall
            }
            var folder = Path.Combine(Path.GetTempPath(), "tordetro-slices-" + Guid.NewGuid().ToString("N"));
            var runner = Run(C("Set Resin Settings", "BX=40", "BY=40", "RX=40", "RY=40", "dz=1", "Out=" + folder), C("Resin Slice Generator", "Set=@1.Set", "L0=1", "L1=1"));
            var slicer = runner.Placed[1];
            ((Grasshopper.Kernel.Parameters.Param_Mesh)Runner.Input(slicer, "M")).SetPersistentData(ring);
            runner.Document.NewSolution(true);
            // Imgs holds one image path for the single layer. At 40 px over 40 mm one pixel is 1
            // mm, so x 10 lies in the wall, x 20 in the hole and x 2 outside.
            using (var mask = SkiaSharp.SKBitmap.Decode(Text(slicer, "Imgs")))
            {
                Assert.Equal(255, mask.GetPixel(10, 20).Red); // in the ring
                Assert.Equal(0, mask.GetPixel(20, 20).Red);   // in the hole
                Assert.Equal(0, mask.GetPixel(2, 20).Red);    // outside
            }
        }

        [Fact]
        public void ZMotionWriterExposesBottomLayersLonger()
        {
            var folder = Path.Combine(Path.GetTempPath(), "tordetro-resin-" + Guid.NewGuid().ToString("N"));
            // One bottom layer is exposed for 25 s and later layers for 2 s, with a layer height
            // of 0.05.
            var writer = Run(C("Set Resin Settings", "Out=" + folder, "BL=1", "BExp=25", "Exp=2", "dz=0.05"), C("Resin Z Motion Writer", "Set=@1.Set", "L1=1")).Placed[1];
            var lines = File.ReadAllLines(Text(writer, "Path"));
            // G4 P takes milliseconds, so the 25 s exposure is written as P25000.
            Assert.Equal(new[] { "; Layer 0", "G1 Z0.05 F150", "G4 P500", "; EXPOSE 25 s", "G4 P25000" }, lines.Skip(3).Take(5));
            Assert.Contains("; EXPOSE 2 s", lines);
            Assert.Contains("G1 Z6.1 F120", lines); // layer 1 at 0.1 lifted by 6
        }
    }
}
