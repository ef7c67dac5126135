/*
 * Settings and a writer for waterjet G-code. WaterjetGCodeSettings holds the machine values plus
 * pierce, quality, kerf, taper and tab options; InitializeGCodeStream appends a header to its
 * GCode builder, and Duplicate makes an independent copy. WaterjetGCodeWriter reads those settings
 * through machineSettings and adds lines to gcodeLines. SetInitialConditions positions the head
 * and turns the jet on. Each AddToolpath call then scales the feed by quality, can offset the
 * curve for kerf, converts it to a polyline, traverses and pierces, and cuts the segments with
 * taper feed changes and jet-off tabs. CurrentPosition and _lastFeed carry over between calls.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Selects the sequence in EmitPierceSequence: a single dwell, a dwell under low pressure, or
    /// repeated jet on/off taps.
    /// </summary>
    public enum WaterjetPierceType { Drill, LowPressure, Tap }

    public class WaterjetGCodeSettings : BaseGCodeSettings
    {
        // Core
        public double WaterPressure { get; set; }
        /// <summary>
        /// The writer follows this command with S and the pressure everywhere except in the tap
        /// pulses.
        /// </summary>
        public string JetOnCommand { get; set; } = "M3";      // default jet on
        public string JetOffCommand { get; set; } = "M5";     // default jet off
        public string LowPressureOnCommand { get; set; } = "M7"; // optional LP mode
        public string LowPressureOffCommand { get; set; } = "M9";

        // Pierce
        public WaterjetPierceType PierceType { get; set; } = WaterjetPierceType.Drill;
        public double PierceDwellSeconds { get; set; } = 0.5; // for Drill/LowPressure
        /// <summary>
        /// Values below one still give one tap.
        /// </summary>
        public int PierceTapCount { get; set; } = 3;          // for Tap
        public int PierceTapOnMillis { get; set; } = 150;     // each tap on time
        public int PierceTapOffMillis { get; set; } = 150;    // each tap off time

        // Quality
        public Dictionary<int, double> QualityFeedScale { get; set; } = new Dictionary<int, double>{
            { 1, 1.00 }, { 2, 0.80 }, { 3, 0.60 }, { 4, 0.45 }, { 5, 0.30 }
        };
        /// <summary>
        /// Quality level used when no level is read for a curve; with the default table, level 2
        /// scales the feed by 0.80, so 1000 becomes 800, and a level missing from the table scales
        /// by 1.0.
        /// </summary>
        public int DefaultQuality { get; set; } = 2;

        // Kerf compensation (parametric)
        public bool EnableKerfCompensation { get; set; } = false;
        /// <summary>
        /// Center leaves the path unoffset even when kerf compensation is enabled.
        /// </summary>
        public KerfCompSide KerfSide { get; set; } = KerfCompSide.Center;
        /// <summary>
        /// Kerf width is max(0, KerfA + KerfB * feed^KerfExp); with these defaults it is 0.9 at any
        /// feed, and the path is moved by half of that.
        /// </summary>
        public double KerfA { get; set; } = 0.9;  // mm
        public double KerfB { get; set; } = 0.0;
        public double KerfExp { get; set; } = 1.0;

        // Taper (tightening) compensation
        public bool EnableTaperCompensation { get; set; } = false;
        /// <summary>
        /// Below TaperMinRadius the feed scales linearly, from TaperMinScale at radius 0 up to 1 at
        /// the limit; at or above the limit the feed is unchanged.
        /// </summary>
        public double TaperMinRadius { get; set; } = 2.0; // below this tighten
        public double TaperMinScale { get; set; } = 0.5;  // minimum feed scale at tight corners (0.5 = 50%)

        // Auto tabs along toolpath
        public bool EnableAutoTabs { get; set; } = false;
        /// <summary>
        /// Tabs are placed only on closed paths; with these defaults the jet goes off at 100 mm of
        /// travel, back on at 103 mm, off again at 200 mm, and so on.
        /// </summary>
        public double TabInterval { get; set; } = 100.0; // mm
        public double TabLength { get; set; } = 3.0;     // mm

        public WaterjetGCodeSettings() : base() {}

        /// <summary>
        /// The copy shares no builder or dictionary with the source: the quality table and the
        /// G-code text are copied into new objects, so edits to one leave the other as it was.
        /// </summary>
        public override BaseGCodeSettings Duplicate()
        {
            return new WaterjetGCodeSettings
            {
                FeedRate = this.FeedRate,
                CoordMode = this.CoordMode,
                Plane = this.Plane,
                Unit = this.Unit,
                CurrentPosition = this.CurrentPosition,
                SafeHeight = this.SafeHeight,
                WaterPressure = this.WaterPressure,
                JetOnCommand = this.JetOnCommand,
                JetOffCommand = this.JetOffCommand,
                LowPressureOnCommand = this.LowPressureOnCommand,
                LowPressureOffCommand = this.LowPressureOffCommand,
                PierceType = this.PierceType,
                PierceDwellSeconds = this.PierceDwellSeconds,
                PierceTapCount = this.PierceTapCount,
                PierceTapOnMillis = this.PierceTapOnMillis,
                PierceTapOffMillis = this.PierceTapOffMillis,
                QualityFeedScale = new Dictionary<int,double>(this.QualityFeedScale),
                DefaultQuality = this.DefaultQuality,
                EnableKerfCompensation = this.EnableKerfCompensation,
                KerfSide = this.KerfSide,
                KerfA = this.KerfA,
                KerfB = this.KerfB,
                KerfExp = this.KerfExp,
                EnableTaperCompensation = this.EnableTaperCompensation,
                TaperMinRadius = this.TaperMinRadius,
                TaperMinScale = this.TaperMinScale,
                EnableAutoTabs = this.EnableAutoTabs,
                TabInterval = this.TabInterval,
                TabLength = this.TabLength,
                IncludeHoming = this.IncludeHoming,
                GCode = new System.Text.StringBuilder(this.GCode.ToString())
            };
        }

        /// <summary>
        /// Appends rather than replaces, so calling it twice repeats the header.
        /// </summary>
        public override void InitializeGCodeStream()
        {
            var initialCommands = new System.Text.StringBuilder();
            if (IncludeHoming) initialCommands.AppendLine("G28 ; Home all axes");
            initialCommands.AppendLine(Unit == Units.Metric ? "G21 ; Set units to millimeters" : "G20 ; Set units to inches");
            initialCommands.AppendLine(CoordMode == CoordinateMode.Absolute ? "G90 ; Set to Absolute Positioning" : "G91 ; Set to Incremental Positioning");
            // Any plane other than XY or ZX gives G19.
            initialCommands.AppendLine(Plane == PlaneSelection.XY ? "G17 ; Select XY Plane" : Plane == PlaneSelection.ZX ? "G18 ; Select ZX Plane" : "G19 ; Select YZ Plane");
            // Pressure is written with two fixed decimals in invariant format, so 4000 becomes
            // S4000.00.
            initialCommands.AppendLine($"{JetOnCommand} S{WaterPressure.ToString("F2", CultureInfo.InvariantCulture)} ; Jet on, set pressure");
            initialCommands.AppendLine($"F{FeedRate.ToString("F2", CultureInfo.InvariantCulture)} ; Set feed rate");
            GCode.Append(initialCommands.ToString());
        }
    }

    public class WaterjetGCodeWriter : BaseGCodeWriter
    {
        public WaterjetGCodeWriter(WaterjetGCodeSettings settings) : base(settings) { }

        /// <summary>
        /// The cast relies on machineSettings holding the WaterjetGCodeSettings passed to the
        /// constructor.
        /// </summary>
        private WaterjetGCodeSettings WaterjetSettings => (WaterjetGCodeSettings)machineSettings;

        /// <summary>
        /// Should run before the first AddToolpath: it sets CurrentPosition, which decides whether
        /// the first toolpath gets a traverse, and it seeds _lastFeed with the base feed so an
        /// equal feed is not written again.
        /// </summary>
        public override void SetInitialConditions(Rhino.Geometry.Point3d startPosition)
        {
            machineSettings.CurrentPosition = startPosition;
            // The head goes to safe height first, then to the full start point in a single rapid
            // move.
            gcodeLines.Add("G0 Z" + machineSettings.SafeHeight.ToString(NumberFormat, CultureInfo.InvariantCulture));
            gcodeLines.Add($"G0 X{startPosition.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{startPosition.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{startPosition.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            gcodeLines.Add(WaterjetSettings.JetOnCommand + " S" + WaterjetSettings.WaterPressure.ToString(NumberFormat, CultureInfo.InvariantCulture) + " ; Jet on, set pressure");
            _lastFeed = machineSettings.FeedRate;
        }

        public override void AddToolpath(Rhino.Geometry.Curve toolpath, double tolerance)
        {
            // Discretize
            double angleTol = Rhino.RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? (Math.PI / 180.0);
            double minSeg = 0.0;
            double maxSeg = double.MaxValue;
            Curve source = toolpath;

            // Quality
            var q = ReadQualityLevel(toolpath);
            // Without a level for the curve, DefaultQuality applies; the scaled feed is written
            // only if it differs from the last one written.
            int quality = q ?? WaterjetSettings.DefaultQuality;
            double qualityScale = GetQualityScale(quality);
            double baseFeed = machineSettings.FeedRate * qualityScale;
            EmitFeedIfChanged(baseFeed);

            // Kerf compensation (simple parametric kerf width)
            if (WaterjetSettings.EnableKerfCompensation && WaterjetSettings.KerfSide != KerfCompSide.Center)
            {
                double kerf = KerfWidthAtFeed(baseFeed);
                double amount = (kerf * 0.5) * (WaterjetSettings.KerfSide == KerfCompSide.Left ? 1.0 : -1.0);
                var offsets = toolpath.Offset(Rhino.Geometry.Plane.WorldXY, amount, tolerance, Rhino.Geometry.CurveOffsetCornerStyle.Sharp);
                // If the offset returns nothing, the original curve is cut; if it returns several
                // pieces, the longest is kept and the rest are dropped.
                if (offsets != null && offsets.Length > 0)
                {
                    // choose largest length
                    Curve best = offsets[0];
                    double bestLen = best.GetLength();
                    for (int i = 1; i < offsets.Length; i++)
                    {
                        double len = offsets[i].GetLength();
                        if (len > bestLen) { best = offsets[i]; bestLen = len; }
                    }
                    source = best;
                }
            }

            // A zero minimum and an unbounded maximum segment length leave the point spacing to
            // the distance and angle tolerances.
            var polyline = source.ToPolyline(tolerance, angleTol, minSeg, maxSeg);
            // A failed conversion ends the toolpath with an exception before any motion line is
            // added.
            if (!polyline.TryGetPolyline(out var pl)) throw new InvalidOperationException("Failed to convert curve to polyline.");

            // Travel to start and pierce
            if (pl.Count > 0)
            {
                var start = pl[0];
                var current = machineSettings.CurrentPosition;
                // A toolpath that starts where the last one ended is cut on without a traverse.
                if (!current.IsValid || current.DistanceTo(start) > tolerance)
                {
                    // The traverse turns the jet off, lifts to safe height, rapids in XY, then
                    // lowers to the start Z.
                    gcodeLines.Add(WaterjetSettings.JetOffCommand + " ; Jet off for traverse");
                    gcodeLines.Add("G0 Z" + machineSettings.SafeHeight.ToString(NumberFormat, CultureInfo.InvariantCulture));
                    gcodeLines.Add(FormattableString.Invariant($"G0 X{start.X:F3} Y{start.Y:F3}"));
                    gcodeLines.Add(FormattableString.Invariant($"G0 X{start.X:F3} Y{start.Y:F3} Z{start.Z:F3}"));
                    // For Tap piercing the jet stays off here because the tap sequence turns it on
                    // itself.
                    if (WaterjetSettings.PierceType != WaterjetPierceType.Tap)
                        gcodeLines.Add(WaterjetSettings.JetOnCommand + " S" + WaterjetSettings.WaterPressure.ToString(NumberFormat, CultureInfo.InvariantCulture) + " ; Jet on, set pressure");
                }
                // The pierce runs for every toolpath that has points, whether or not a traverse
                // was needed.
                EmitPierceSequence();
            }

            // Iterate segments with taper scaling and tabs
            bool closed = pl.IsClosed;
            double totalTravel = 0;
            // On open polylines or with tabs off, nextTab stays at double.MaxValue and no tab
            // starts.
            double nextTab = WaterjetSettings.EnableAutoTabs && closed ? WaterjetSettings.TabInterval : double.MaxValue;
            double tabEnd = double.MaxValue;
            bool inTab = false;

            for (int i = 1; i < pl.Count; i++)
            {
                var p0 = pl[i - 1];
                var p1 = pl[i];
                double segLen = p0.DistanceTo(p1);
                // Taper is judged by the circle through this point, the next one and the one
                // after, so the final segment has no third point and keeps the feed already set.
                if (WaterjetSettings.EnableTaperCompensation && i + 1 < pl.Count)
                {
                    var p2 = pl[i + 1];
                    double scale = TaperScale(p0, p1, p2);
                    EmitFeedIfChanged(baseFeed * scale);
                }

                // Handle tabs along length
                double startTotal = totalTravel;
                double endTotal = totalTravel + segLen;

                // Splits the segment at each tab start or end that falls inside it; once the next
                // event lies beyond the segment end, or tabs are off, the rest is cut to p1.
                while (true)
                {
                    double nextEventPos = Math.Min(nextTab, tabEnd);
                    if (nextEventPos > endTotal || !WaterjetSettings.EnableAutoTabs)
                    {
                        gcodeLines.Add(FormattableString.Invariant($"G1 X{p1.X:F3} Y{p1.Y:F3} Z{p1.Z:F3}"));
                        break;
                    }
                    // segment split at event
                    double t = (nextEventPos - startTotal) / Math.Max(1e-9, segLen);
                    Rhino.Geometry.Point3d cut = Lerp(p0, p1, t);
                    gcodeLines.Add(FormattableString.Invariant($"G1 X{cut.X:F3} Y{cut.Y:F3} Z{cut.Z:F3}"));

                    // Toggle tab
                    if (nextEventPos == nextTab)
                    {
                        // A new start while already in a tab writes no second jet-off, but it
                        // still moves both markers on.
                        if (!inTab)
                        {
                            gcodeLines.Add(WaterjetSettings.JetOffCommand + " ; Tab start");
                            inTab = true;
                        }
                        nextTab += WaterjetSettings.TabInterval;
                        tabEnd = nextEventPos + WaterjetSettings.TabLength;
                    }
                    else // tabEnd
                    {
                        if (inTab)
                        {
                            gcodeLines.Add(WaterjetSettings.JetOnCommand + " S" + WaterjetSettings.WaterPressure.ToString(NumberFormat, CultureInfo.InvariantCulture) + " ; Tab end");
                            // Restoring the base feed after the tab replaces any taper-scaled feed
                            // set for this segment.
                            EmitFeedIfChanged(baseFeed);
                            inTab = false;
                        }
                        tabEnd = double.MaxValue;
                    }

                    // Continue along the segment
                    p0 = cut;
                    segLen = p0.DistanceTo(p1);
                    startTotal = nextEventPos;
                }

                totalTravel = endTotal;
            }
            // A tab that runs past the path end ends there, so the jet is on for what follows.
            if (inTab)
                gcodeLines.Add(WaterjetSettings.JetOnCommand + " S" + WaterjetSettings.WaterPressure.ToString(NumberFormat, CultureInfo.InvariantCulture) + " ; Tab end");
            // Records the last polyline point so the next toolpath can tell whether it starts
            // here.
            if (pl.Count > 0) machineSettings.CurrentPosition = pl[pl.Count - 1];
        }

        /// <summary>
        /// NaN means no feed is known yet, which makes the next EmitFeedIfChanged call write an F
        /// word.
        /// </summary>
        private double _lastFeed = double.NaN;
        private void EmitFeedIfChanged(double newFeed)
        {
            // Changes of 1e-9 or less count as no change.
            if (double.IsNaN(_lastFeed) || Math.Abs(newFeed - _lastFeed) > 1e-9)
            {
                gcodeLines.Add("F" + newFeed.ToString(NumberFormat, CultureInfo.InvariantCulture));
                _lastFeed = newFeed;
            }
        }

        private void EmitPierceSequence()
        {
            switch (WaterjetSettings.PierceType)
            {
                case WaterjetPierceType.Drill:
                    // The dwell is given in milliseconds with no decimals, so 0.5 s gives G4 P500.
                    gcodeLines.Add(FormattableString.Invariant($"G4 P{WaterjetSettings.PierceDwellSeconds * 1000.0:F0} ; Pierce dwell ms"));
                    break;
                case WaterjetPierceType.LowPressure:
                    gcodeLines.Add(WaterjetSettings.LowPressureOnCommand + " ; Low pressure on");
                    gcodeLines.Add(FormattableString.Invariant($"G4 P{WaterjetSettings.PierceDwellSeconds * 1000.0:F0} ; LP dwell"));
                    gcodeLines.Add(WaterjetSettings.LowPressureOffCommand + " ; Low pressure off");
                    break;
                case WaterjetPierceType.Tap:
                    // With the defaults this writes three pairs of 150 ms on and 150 ms off, then
                    // turns the jet on with pressure for cutting.
                    for (int i = 0; i < Math.Max(1, WaterjetSettings.PierceTapCount); i++)
                    {
                        gcodeLines.Add(WaterjetSettings.JetOnCommand + " ; Tap on");
                        gcodeLines.Add($"G4 P{WaterjetSettings.PierceTapOnMillis} ; ms");
                        gcodeLines.Add(WaterjetSettings.JetOffCommand + " ; Tap off");
                        gcodeLines.Add($"G4 P{WaterjetSettings.PierceTapOffMillis} ; ms");
                    }
                    gcodeLines.Add(WaterjetSettings.JetOnCommand + " S" + WaterjetSettings.WaterPressure.ToString(NumberFormat, CultureInfo.InvariantCulture) + " ; Cut on");
                    break;
            }
        }

        private Nullable<int> ReadQualityLevel(Curve c)
        {
            return null;
        }

        /// <summary>
        /// A missing table or an unknown level gives a scale of 1.0, which leaves the feed at
        /// FeedRate.
        /// </summary>
        private double GetQualityScale(int q)
        {
            if (WaterjetSettings.QualityFeedScale != null && WaterjetSettings.QualityFeedScale.TryGetValue(q, out var s))
                return s;
            return 1.0;
        }

        /// <summary>
        /// A negative feed is treated as zero, and a negative result is raised to zero; with KerfA
        /// 0.5, KerfB 0.001, KerfExp 1 and feed 800, the width is 1.3.
        /// </summary>
        private double KerfWidthAtFeed(double feed)
        {
            return Math.Max(0.0, WaterjetSettings.KerfA + WaterjetSettings.KerfB * Math.Pow(Math.Max(0, feed), WaterjetSettings.KerfExp));
        }

        private static Rhino.Geometry.Point3d Lerp(Rhino.Geometry.Point3d a, Rhino.Geometry.Point3d b, double t)
        {
            // Clamping keeps the split point on the segment between a and b.
            t = Math.Max(0, Math.Min(1, t));
            return new Rhino.Geometry.Point3d(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }

        /// <summary>
        /// With TaperMinRadius 2 and TaperMinScale 0.5, radius 1 gives 0.5 + 0.5 * 0.5 = 0.75,
        /// radius 0 gives 0.5, and radius 2 or more gives 1.0.
        /// </summary>
        private double TaperScale(Rhino.Geometry.Point3d a, Rhino.Geometry.Point3d b, Rhino.Geometry.Point3d c)
        {
            // Inverse curvature → scale down; approx using circle through 3 points
            double r = RadiusFrom3(a, b, c);
            if (!WaterjetSettings.EnableTaperCompensation) return 1.0;
            // Collinear points get infinity from RadiusFrom3, which means a straight run at full
            // feed.
            if (r == double.PositiveInfinity) return 1.0;
            if (r >= WaterjetSettings.TaperMinRadius) return 1.0;
            double clamp = r / Math.Max(1e-6, WaterjetSettings.TaperMinRadius);
            double scale = WaterjetSettings.TaperMinScale + (1.0 - WaterjetSettings.TaperMinScale) * clamp;
            return Math.Max(WaterjetSettings.TaperMinScale, Math.Min(1.0, scale));
        }

        /// <summary>
        /// Only X and Y are used, so the radius is measured in plan view, and Z differences do not
        /// change it.
        /// </summary>
        private static double RadiusFrom3(Rhino.Geometry.Point3d p0, Rhino.Geometry.Point3d p1, Rhino.Geometry.Point3d p2)
        {
            double x1 = p0.X, y1 = p0.Y;
            double x2 = p1.X, y2 = p1.Y;
            double x3 = p2.X, y3 = p2.Y;
            double d = x1 * (y2 - y3) - y1 * (x2 - x3) + x2 * y3 - x3 * y2;
            // d is twice the signed area of the triangle, so a near-zero d means the points are
            // collinear and no circle passes through them.
            if (Math.Abs(d) < 1e-12) return double.PositiveInfinity;
            double x = ((x1 * x1 + y1 * y1) * (y2 - y3) + (x2 * x2 + y2 * y2) * (y3 - y1) + (x3 * x3 + y3 * y3) * (y1 - y2)) / (2 * d);
            double y = ((x1 * x1 + y1 * y1) * (x3 - x2) + (x2 * x2 + y2 * y2) * (x1 - x3) + (x3 * x3 + y3 * y3) * (x2 - x1)) / (2 * d);
            double dx1c = x1 - x; double dy1c = y1 - y;
            // The radius is the distance from the circumcentre to the first point; for (0,0),
            // (1,1) and (2,0) the centre is (1,0) and the radius is 1.
            return Math.Sqrt(dx1c * dx1c + dy1c * dy1c);
        }
    }
}
