/*
 * Turns one curve at a time into laser G-code lines. AddToolpath optionally offsets the curve for
 * kerf, flattens it to a polyline, travels to its start with the laser off, and sets power and
 * feed from the settings scaled by per-curve metadata. It then writes G1 cutting moves with
 * optional lead-in, lead-out and corner power/feed changes, and switches the laser off. Laser-on
 * state, power and feed are kept in fields across calls on the same writer, so M3 and F words are
 * skipped while their value is unchanged. Each move updates machineSettings.CurrentPosition, which
 * the next path's rapid check reads.
 */
using System;
using System.Globalization;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using TordeTro.Helpers;

namespace TordeTro
{
    public class LaserGCodeWriter : BaseGCodeWriter
    {
        /// <summary>
        /// True between an emitted M3 and the next M5; EmitLaserOff writes M5 only while this is
        /// set.
        /// </summary>
        bool _laserEnabled = false;
        /// <summary>
        /// NaN means no power is known, which forces the next EmitPowerIfChanged to write M3;
        /// EmitLaserOff resets it to NaN.
        /// </summary>
        double _lastPower = double.NaN;
        /// <summary>
        /// NaN until the first F word and never reset by M5, so feed carries over between paths and
        /// is rewritten only on change.
        /// </summary>
        double _lastFeed = double.NaN;

        public LaserGCodeWriter(LaserCuttingGCodeSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Relies on machineSettings holding the LaserCuttingGCodeSettings given to the
        /// constructor; any other type makes this cast throw.
        /// </summary>
        private LaserCuttingGCodeSettings LaserSettings => (LaserCuttingGCodeSettings)machineSettings;

        public void AddLine(Point3d endPoint)
        {
            // Writes only X and Y, so Z stays wherever the last rapid left it.
            gcodeLines.Add("G1 X" + endPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture) + " Y" + endPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture));
            machineSettings.CurrentPosition = endPoint;
        }

        public override void AddToolpath(Curve toolpath, double tolerance)
        {
            // Falls back to one degree when no Rhino document is active.
            var angTol = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            double minSeg = 0.0;
            double maxSeg = double.MaxValue;
            var path = toolpath;
            // Optional kerf compensation on the input path
            if (LaserSettings.EnableKerfCompensation && LaserSettings.KerfSide != KerfCompSide.Center)
            {
                var kerfW = LaserSettings.KerfWidth();
                // Half the kerf width, positive for Left and negative for Right in the world XY
                // plane; the defaults give 0.15 + 0.01 × 3 mm = 0.18 mm of kerf, so ±0.09 mm.
                var offsetDist = 0.5 * kerfW * (LaserSettings.KerfSide == KerfCompSide.Left ? 1.0 : -1.0);
                var offsets = toolpath.Offset(Plane.WorldXY, offsetDist, tolerance, CurveOffsetCornerStyle.Sharp);
                // When Offset yields several curves the longest is kept; if it yields null or
                // none, the uncompensated curve is cut.
                if (offsets != null && offsets.Length > 0)
                {
                    // pick the longest offset to handle closed curves
                    var best = offsets[0];
                    var bestLen = best.GetLength();
                    for (int i = 1; i < offsets.Length; i++)
                    {
                        var len = offsets[i].GetLength();
                        if (len > bestLen) { best = offsets[i]; bestLen = len; }
                    }
                    path = best;
                }
            }

            var polyline = path.ToPolyline(tolerance, angTol, minSeg, maxSeg);
            if (!polyline.TryGetPolyline(out var pl)) throw new InvalidOperationException("Failed to convert curve to polyline.");
            if (pl.Count == 0) return;
            // Written only after the empty check, so an empty polyline leaves no output at all.
            EmitOperationComment(toolpath);

            // Build lead-in start point if enabled
            Point3d start = pl[0];
            Point3d emitStart = start;
            bool didLeadIn = false;
            // The lead-in backs off from the first point along the first segment; a first segment
            // (0,0)->(10,0) with LeadInLength 1 starts at (-1,0). A zero-length first segment
            // skips the lead-in.
            if (LaserSettings.EnableLeadInOut && pl.Count >= 2)
            {
                var t = (pl[1] - pl[0]);
                if (t.Length > 1e-9)
                {
                    t.Unitize();
                    emitStart = start - (t * LaserSettings.LeadInLength);
                    didLeadIn = true;
                }
            }

            // Rapid move to path start (approximate by plane-free xyz travel)
            RapidToStart(emitStart, tolerance);
            // Metadata scales default to 1 and are clamped only from below, power at 0 and speed
            // at 0.01.
            var powerScale = LaserCurveMetadata.ReadPowerScale(toolpath, 1.0);
            var speedScale = LaserCurveMetadata.ReadSpeedScale(toolpath, 1.0);
            if (powerScale < 0) powerScale = 0;
            if (speedScale < 0.01) speedScale = 0.01;
            var powerFinal = LaserSettings.LaserPower * powerScale;
            var feedFinal = machineSettings.FeedRate * speedScale;
            // Power is set after the rapid, so the laser turns on at the lead-in start, before any
            // pierce dwell.
            EmitPowerIfChanged(powerFinal);
            EmitFeedIfChanged(feedFinal);
            if (LaserSettings.PierceDwellMs > 0) gcodeLines.Add($"G4 P{LaserSettings.PierceDwellMs}");

            // Emit cutting moves with optional lead-in and corner compensation
            Point3d prev = start;
            // The lead-in runs at the path's full power from emitStart to the first polyline
            // point.
            if (didLeadIn)
            {
                // move along lead-in at cutting power
                AddLine(start);
                prev = start;
            }
            for (int i = 1; i < pl.Count; i++)
            {
                var p = pl[i];

                // Determine if current corner is sharp
                var speedAdj = feedFinal;
                var powerAdj = powerFinal;
                // The last point has no outgoing segment, so it never counts as a corner.
                if (LaserSettings.EnableCornerCompensation && (i + 1) < pl.Count)
                {
                    var v0 = new Vector2d(p.X - prev.X, p.Y - prev.Y);
                    var v1 = new Vector2d(pl[i + 1].X - p.X, pl[i + 1].Y - p.Y);
                    if (v0.Length > 1e-9 && v1.Length > 1e-9)
                    {
                        v0.Unitize(); v1.Unitize();
                        double cos = v0.X * v1.X + v0.Y * v1.Y;
                        cos = Math.Max(-1.0, Math.Min(1.0, cos));
                        // This is the turn between the incoming and outgoing directions: 0 for
                        // straight on, 180 for a reversal. For example, (0,0)->(10,0)->(10,10)
                        // gives cos 0 and 90°, which meets the default 60° threshold.
                        double angleDeg = Math.Acos(cos) * 180.0 / Math.PI;
                        if (angleDeg >= LaserSettings.CornerAngleThresholdDeg)
                        {
                            // The adjusted values apply to the move into corner point p. Power
                            // scale is clamped to 0–2 and speed scale to at least 0.01, so the
                            // defaults give 0.7× power at full feed.
                            powerAdj = powerFinal * Math.Max(0.0, Math.Min(2.0, LaserSettings.CornerPowerScale));
                            speedAdj = feedFinal * Math.Max(0.01, LaserSettings.CornerSpeedScale);
                        }
                    }
                }

                // Power and feed return to the path values on the next non-corner segment, because
                // each change is re-emitted.
                EmitPowerIfChanged(powerAdj);
                EmitFeedIfChanged(speedAdj);
                AddLine(p);
                prev = p;
            }

            // Emit lead-out move (continue along the last segment direction)
            if (LaserSettings.EnableLeadInOut && pl.Count >= 2)
            {
                var a = pl[pl.Count - 1];
                var b = pl[pl.Count - 2];
                var d = (a - b);
                if (d.Length > 1e-9)
                {
                    d.Unitize();
                    // The lead-out extends past the last point along the final segment's
                    // direction.
                    var end = a + (d * LaserSettings.LeadOutLength);
                    AddLine(end);
                    machineSettings.CurrentPosition = end;
                }
            }
            // Every path ends with M5, which also clears _lastPower so that the next path re-emits
            // M3.
            EmitLaserOff();
        }

        /// <summary>
        /// Only forwards to the base; the power, feed and laser-state fields are not reset here.
        /// </summary>
        public override void SetInitialConditions(Point3d startPosition)
        {
            base.SetInitialConditions(startPosition);
        }

        void EmitPowerIfChanged(double s)
        {
            // Writes M3 when the laser is off, when the power is unknown, or when it differs by
            // more than 1e-9.
            if (!_laserEnabled || double.IsNaN(_lastPower) || Math.Abs(s - _lastPower) > 1e-9)
            {
                // Assume modal M3 until M5 is issued.
                gcodeLines.Add("M3 S" + s.ToString(NumberFormat, CultureInfo.InvariantCulture));
                _lastPower = s;
                _laserEnabled = true;
            }
        }

        void EmitFeedIfChanged(double feed)
        {
            if (double.IsNaN(_lastFeed) || Math.Abs(feed - _lastFeed) > 1e-9)
            {
                gcodeLines.Add("F" + feed.ToString(NumberFormat, CultureInfo.InvariantCulture));
                _lastFeed = feed;
            }
        }

        void EmitOperationComment(Curve path)
        {
            var operation = LaserCurveMetadata.ReadOperationType(path);
            var passIndex = LaserCurveMetadata.ReadPassIndex(path);
            if (string.IsNullOrWhiteSpace(operation) && passIndex == null)
            {
                return;
            }

            string comment = string.IsNullOrWhiteSpace(operation) ? "Laser Path" : $"Laser {operation}";
            if (passIndex != null)
            {
                // The pass index is zero-based in the metadata and shown one-based: operation Cut
                // with pass 0 gives "; Laser Cut Pass 1".
                comment += $" Pass {passIndex.Value + 1}";
            }
            gcodeLines.Add($"; {comment}");
        }

        void RapidToStart(Point3d startPoint, double tolerance)
        {
            var currentPoint = machineSettings.CurrentPosition;
            // An invalid current position always forces the rapid; otherwise the rapid is skipped
            // when the start is within tolerance.
            if (!currentPoint.IsValid || currentPoint.DistanceTo(startPoint) > tolerance)
            {
                // The laser goes off before G0 so that the travel move does not cut.
                EmitLaserOff();
                gcodeLines.Add($"G0 X{startPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{startPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{startPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                machineSettings.CurrentPosition = startPoint;
            }
        }

        void EmitLaserOff()
        {
            if (_laserEnabled)
            {
                gcodeLines.Add("M5");
                _laserEnabled = false;
                _lastPower = double.NaN;
            }
        }
    }
}
