using System;
using System.Globalization;
using Rhino.Collections;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Writes 3D-printing (FDM) G-code.
    /// </summary>
    public class PrintingGCodeWriter : BaseGCodeWriter
    {
        // Per-toolpath values read from curve UserDictionary.
        private double _currentLayerHeight;
        private double _currentLineWidth;
        private double _currentFlowMultiplier;

        // Track last emitted F so we can elide redundant F tokens (cleaner G-code + faster streaming).
        private double _lastFeed = double.NaN;
        private double _lastExtruderTemp = double.NaN;

        // Retraction + Z-hop state
        private bool _isRetracted = false;
        private bool _hopActive = false;
        private int _lastFanPwm = -1;

        // Track last pass's continuous-loop group so seamless joins can skip travel
        private string _activeContinuousGroup = null;

        public PrintingGCodeWriter(PrintingGCodeSettings settings) : base(settings)
        {
            // The tracked fan and temperature start from the settings' active values, so a writer
            // continuing earlier output does not resend unchanged commands.
            _lastFanPwm = ClampFanPwm(PrintingSettings.ActiveFanPwm >= 0
                ? PrintingSettings.ActiveFanPwm
                : PrintingSettings.DefaultFanPwm);
            _lastExtruderTemp = ResolveInitialExtruderTemp();
        }

        private PrintingGCodeSettings PrintingSettings => (PrintingGCodeSettings)machineSettings;

        /// <summary>
        /// Adds a G1 line; if extruding, computes the required filament advance from the per-toolpath
        /// state (line width × layer height) and the plan's FlowMultiplier.
        /// </summary>
        public void AddLine(Point3d endPoint, bool extrusion, double flowScale = 1.0)
        {
            if (extrusion)
            {
                double extrusionAmount = CalculateExtrusionWithFlow(
                    machineSettings.CurrentPosition,
                    endPoint,
                    Math.Max(0, flowScale));

                if (PrintingSettings.UseRelativeExtrusion)
                {
                    gcodeLines.Add($"G1 X{endPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{endPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{endPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)} E{extrusionAmount.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                }
                else
                {
                    // In absolute mode the running total is advanced first, and E carries the
                    // cumulative value rather than this segment's amount.
                    PrintingSettings.UpdateExtrusion(extrusionAmount);
                    gcodeLines.Add($"G1 X{endPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{endPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{endPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)} E{PrintingSettings.ExtrusionAmount.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                }
            }
            else
            {
                gcodeLines.Add($"G1 X{endPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{endPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{endPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            }

            machineSettings.CurrentPosition = endPoint;
        }

        /// <summary>
        /// Extruder advance for a plain bead between startPoint and endPoint, given current per-toolpath
        /// LayerHeight/LineWidth state and the active FlowMultiplier.
        /// </summary>
        private double CalculateExtrusion(Point3d startPoint, Point3d endPoint)
        {
            double filamentDiameter = PrintingSettings.FilamentDiameter;
            double filamentRadius = filamentDiameter * 0.5;

            double distance = startPoint.DistanceTo(endPoint);
            double crossSection = _currentLayerHeight * _currentLineWidth;
            // The flow is floored at 0.01 here, so this variant never produces zero extrusion for
            // a nonzero length.
            double volume = distance * crossSection * Math.Max(0.01, _currentFlowMultiplier);
            double filamentArea = Math.PI * Math.Pow(filamentRadius, 2);

            if (filamentArea <= 0) return 0;
            // Filament length = bead volume / filament area. Example: 10 mm × 0.2 × 0.45 = 0.9 mm³
            // over 1.75 mm filament (2.405 mm²) gives about 0.374 mm of E.
            return volume / filamentArea;
        }

        /// <summary>
        /// Extruder advance scaled by an extra per-segment flow scale (e.g. cornerFlowScale).
        /// </summary>
        private double CalculateExtrusionWithFlow(Point3d startPoint, Point3d endPoint, double flowScale)
        {
            double filamentDiameter = PrintingSettings.FilamentDiameter;
            double filamentRadius = filamentDiameter * 0.5;

            double distance = startPoint.DistanceTo(endPoint);
            double crossSection = _currentLayerHeight * _currentLineWidth;
            // Unlike CalculateExtrusion, the combined flow may reach zero, so a flowScale of 0
            // gives a dry move while keeping the stored flow.
            double volume = distance * crossSection * Math.Max(0, _currentFlowMultiplier * flowScale);
            double filamentArea = Math.PI * Math.Pow(filamentRadius, 2);

            if (filamentArea <= 0) return 0;
            return volume / filamentArea;
        }

        public override void SetInitialConditions(Point3d startPosition)
        {
            base.SetInitialConditions(startPosition);
            SetTemperatures(PrintingSettings.BedTemp, PrintingSettings.ExtruderTemp);
        }

        /// <summary>
        /// Set the bed and extruder temperatures without waiting (M140/M104).
        /// </summary>
        public void SetTemperatures(double bedTemp, double extruderTemp)
        {
            PrintingSettings.BedTemp = bedTemp;
            PrintingSettings.ExtruderTemp = extruderTemp;
            PrintingSettings.ActiveExtruderTemp = extruderTemp;
            _lastExtruderTemp = extruderTemp;

            gcodeLines.Add("M140 S" + bedTemp.ToString(NumberFormat, CultureInfo.InvariantCulture));
            gcodeLines.Add("M104 S" + extruderTemp.ToString(NumberFormat, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Emits one toolpath in FDM dialect. Per-toolpath state (LayerHeight, LineWidth) is read from
        /// the curve UserDictionary and used directly for extrusion volume computation.
        ///
        /// Design notes:
        ///   • Arc fitting uses true G2/G3 (CW/CCW via 3-point circle determination). The single
        ///     endpoint extrusion uses the arc length.
        ///   • Z-hop and retraction are toolpath-start sequences: retract → Z-hop → XY travel → Z-plunge.
        ///     Toolpaths that continue the predecessor's ContinuousGroup at its end point skip the travel.
        ///   • Corner compensation is local: when the next segment turns sharper than the
        ///     threshold, the current segment is slowed and over-extruded by the configured scales.
        ///   • A short non-extruding wipe move ends each toolpath that is not part of a continuous loop.
        /// </summary>
        public override void AddToolpath(Curve toolpath, double tolerance)
        {
            // Polyline extraction settings
            double angleToleranceRad = Rhino.RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? (Math.PI / 180.0);
            double minSegmentLength = 0.0; // No minimum segment length
            double maxSegmentLength = double.MaxValue; // Don't force subdivision

            // --- per-toolpath FDM state from curve UserDictionary ---
            _currentLayerHeight = ReadUserDouble(toolpath, "LayerHeight") ?? PrintingSettings.LayerHeight;
            _currentLineWidth = ReadUserDouble(toolpath, "LineWidth") ?? PrintingSettings.EffectiveLineWidth();
            double speedScale = ReadUserDouble(toolpath, "SpeedScale") ?? 1.0;
            _currentFlowMultiplier = (ReadUserDouble(toolpath, "FlowScale") ?? 1.0) * PrintingSettings.FlowMultiplier;
            string continuousGroup = ReadUserString(toolpath, "ContinuousGroup");
            // A toolpath marked ContinuousGroupEnd = 1 closes its group. It is treated as not a
            // loop, so it gets its wipe and the next toolpath cannot join it seamlessly.
            bool isContinuousLoop = !string.IsNullOrWhiteSpace(continuousGroup)
                && ((ReadUserInt(toolpath, "ContinuousGroupEnd") ?? 0) != 1);
            double bridgeTemp = ReadUserDouble(toolpath, "BridgeTemperature") ?? PrintingSettings.ExtruderTemp;

            // Compute effective feed rate: clamp by the printer's maximum volumetric rate if one is set.
            double layerSpeedFeed = machineSettings.FeedRate * speedScale; // mm/min
            double crossSection = _currentLayerHeight * _currentLineWidth; // mm²
            double feedCap = layerSpeedFeed;
            double volCap = PrintingSettings.GetEffectiveMaxVolumetricRate();
            // A non-positive volCap means no limit. The 1e-6 floor on the cross-section keeps a
            // zero layer height or width from producing an infinite feed.
            if (volCap > 0 && crossSection > 1e-6)
            {
                // volCap mm³/s → mm/s = volCap / crossSection; mm/min = *60
                double volFeed = (volCap / (crossSection * Math.Max(1e-6, _currentFlowMultiplier))) * 60.0;
                if (volFeed < feedCap) feedCap = volFeed;
            }

            // The bridge temperature falls back to the base extruder temperature, so a toolpath
            // without the key also resets the nozzle after a bridge.
            EmitExtruderTempIfChanged(bridgeTemp);

            int? fanPwm = ReadUserInt(toolpath, "FanPWM");
            if (fanPwm.HasValue)
            {
                EmitFanIfChanged(fanPwm.Value);
            }
            else if (PrintingSettings.DefaultFanPwm >= 0)
            {
                EmitFanIfChanged(PrintingSettings.DefaultFanPwm);
            }

            var polylineCurve = toolpath.ToPolyline(tolerance, angleToleranceRad, minSegmentLength, maxSegmentLength);
            if (!polylineCurve.TryGetPolyline(out var polyline))
            {
                throw new InvalidOperationException("Failed to convert curve to polyline.");
            }

            if (polyline.Count == 0) return;

            // ===== Dynamic travel choreography (at toolpath boundary) =====
            // Retract → Z-hop on travels longer than minTravelBeforeRetract; plain XY otherwise.
            // Seamless continuations of the previous continuous group skip the travel entirely.
            Point3d firstPoint = polyline[0];
            double travelDist2D = new Point2d(machineSettings.CurrentPosition.X, machineSettings.CurrentPosition.Y)
                .DistanceTo(new Point2d(firstPoint.X, firstPoint.Y));
            bool needsTravel = travelDist2D > 1e-6 ||
                               Math.Abs(machineSettings.CurrentPosition.Z - firstPoint.Z) > 1e-6;
            // Safe-height travel only applies when there is an XY move; a pure Z change takes the
            // plain retract/hop path.
            bool usesSafeHeightTravel = PrintingSettings.UseSafeHeightForTravels && travelDist2D > 1e-6;
            // A seamless join needs the same non-blank group as the previous toolpath and a start
            // within twice the tolerance of where the previous one ended (at least 1e-6). The
            // small gap is then absorbed by snapping the position instead of emitting a move.
            bool useSeamlessLinear = !string.IsNullOrWhiteSpace(continuousGroup)
                && continuousGroup == _activeContinuousGroup
                && machineSettings.CurrentPosition.DistanceTo(firstPoint) <= Math.Max(1e-6, tolerance * 2.0);

            if (useSeamlessLinear)
            {
                needsTravel = false;
                machineSettings.CurrentPosition = firstPoint;
            }

            if (needsTravel)
            {
                // Retraction needs a long enough XY travel. Short hops keep the filament primed.
                bool shouldRetract = PrintingSettings.EnableRetraction &&
                                     travelDist2D >= Math.Max(0.0, PrintingSettings.MinTravelBeforeRetract);
                if (shouldRetract)
                {
                    EmitRetract();
                }

                // The safe-height raise takes precedence over the Z-hop, so the two lifts are
                // never stacked.
                if (usesSafeHeightTravel)
                {
                    RaiseToTravelHeight(PrintingSettings.SafeHeight);
                }
                else if (shouldRetract)
                {
                    DoZHopUp();
                }

                // Lateral travel (clean, no extrusion)
                gcodeLines.Add("G0 X" + firstPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture) + " Y" + firstPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture));
                machineSettings.CurrentPosition = new Point3d(firstPoint.X, firstPoint.Y, machineSettings.CurrentPosition.Z);

                // Z drop to print height if hop is still active
                if (_hopActive || Math.Abs(machineSettings.CurrentPosition.Z - firstPoint.Z) > 1e-6)
                {
                    MoveZRapid(firstPoint.Z);
                    _hopActive = false;
                }

                machineSettings.CurrentPosition = new Point3d(firstPoint.X, firstPoint.Y, firstPoint.Z);
            }

            // Now resume extruding before the first print move of this toolpath.
            if (_isRetracted) EmitUnretract();
            // Travel and retract moves overwrite _lastFeed with their own F, so the print feed is
            // written again here.
            EmitFeedIfChanged(feedCap);

            // ===== Extrusion: arc fitting + corner compensation =====
            bool usesSeamlessStart = PrintingSettings.EnableArcFittingFDM || isContinuousLoop;
            // Coasting is turned off whenever arc fitting is on or the toolpath is a continuous
            // loop, because both expect the bead to run through to the end point.
            double coastingDistance = usesSeamlessStart
                ? 0.0
                : Math.Max(0.0, PrintingSettings.CoastingDistance);
            bool useCoasting = coastingDistance > 1e-9;

            double polylineLength = 0.0;
            for (int i = 1; i < polyline.Count; i++)
            {
                polylineLength += polyline[i - 1].DistanceTo(polyline[i]);
            }
            // With no coasting, coastableLength is infinite, so the transition check below can
            // never fire.
            double coastableLength = useCoasting ? Math.Max(0.0, polylineLength - coastingDistance) : double.MaxValue;
            double consumedLength = 0.0;
            bool coastingStarted = false;

            int i2 = 1;
            while (i2 < polyline.Count)
            {
                Point3d prevPoint = polyline[i2 - 1];
                Point3d currentPoint = polyline[i2];
                double segLen = prevPoint.DistanceTo(currentPoint);

                // Attempt arc fit if enabled and same Z band (CW or CCW: arcDir handled by sign of cross)
                bool tryArc = PrintingSettings.EnableArcFittingFDM
                              && Math.Abs(prevPoint.Z - currentPoint.Z) < 1e-6
                              && (i2 + 1) < polyline.Count;

                if (tryArc)
                {
                    if (TryFitArcXY(prevPoint, polyline, i2, PrintingSettings.ArcFitToleranceFDM,
                                    out int arcEndIdx, out Point3d center, out bool ccw))
                    {
                        Point3d arcEnd = polyline[arcEndIdx];

                        // Compute arc length and extrusion volume directly
                        double r = Distance2D(center, prevPoint);
                        double a0 = Math.Atan2(prevPoint.Y - center.Y, prevPoint.X - center.X);
                        // The sweep is summed point by point, each step wrapped into (-π, π], so a
                        // fit that runs a full loop back to its start keeps its whole turn. It is
                        // then pushed onto the fitted turn direction; a CW arc must have a
                        // negative sweep and a CCW arc a positive one, or the arc length would be
                        // that of the complementary arc.
                        double da = 0.0;
                        double prevAng = a0;
                        for (int k = i2; k <= arcEndIdx; k++)
                        {
                            double ak = AngleAround(center, polyline[k]);
                            da += NormalizeDelta(ak - prevAng);
                            prevAng = ak;
                        }
                        // Example: a CW arc from 170° to -170° sums to -340°; with r = 5 that
                        // gives an arc length of about 29.7 mm.
                        if (!ccw && da > 0) da -= 2 * Math.PI;
                        if (ccw && da < 0) da += 2 * Math.PI;
                        // The arc length stands in for the polyline length, so the E value matches
                        // the bead actually laid along the curve and not along the chords it
                        // replaces.
                        double arcLen = Math.Abs(r * da);

                        // Volume for the arc segment
                        double extrusion = 0.0;
                        double filamentArea = Math.PI * Math.Pow(PrintingSettings.FilamentDiameter * 0.5, 2);
                        double arcCrossSection = _currentLayerHeight * _currentLineWidth;
                        double volume = arcLen * arcCrossSection * Math.Max(0.0, _currentFlowMultiplier);
                        if (filamentArea > 0) extrusion = volume / filamentArea;

                        EmitFeedIfChanged(feedCap);
                        // I/J are relative offsets from current position to the circle center
                        double i = center.X - prevPoint.X;
                        double j = center.Y - prevPoint.Y;
                        string arcCmd = ccw ? "G3" : "G2";
                        if (PrintingSettings.UseRelativeExtrusion)
                        {
                            gcodeLines.Add(
                                $"{arcCmd} X{arcEnd.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{arcEnd.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{prevPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)} I{i.ToString(NumberFormat, CultureInfo.InvariantCulture)} J{j.ToString(NumberFormat, CultureInfo.InvariantCulture)} E{extrusion.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                        }
                        else
                        {
                            PrintingSettings.UpdateExtrusion(extrusion);
                            gcodeLines.Add(
                                $"{arcCmd} X{arcEnd.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{arcEnd.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{prevPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)} I{i.ToString(NumberFormat, CultureInfo.InvariantCulture)} J{j.ToString(NumberFormat, CultureInfo.InvariantCulture)} E{PrintingSettings.ExtrusionAmount.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                        }

                        machineSettings.CurrentPosition = arcEnd;
                        // Every point up to arcEndIdx is emitted by this one command, so the loop
                        // restarts on the point after it.
                        i2 = arcEndIdx + 1; // Skip all points consumed by the arc
                        // consumedLength must include arcs, or coasting would start too late on
                        // toolpaths that mix arcs and lines.
                        consumedLength += arcLen;
                        continue;
                    }
                }

                // This runs once, on the segment that crosses the coasting start. It extrudes up
                // to the crossing point, then travels dry to the segment end. Example: an 8 mm
                // segment starting at 10 mm, with coasting from 14 mm, gives t = 0.5.
                if (!coastingStarted && useCoasting && consumedLength + segLen > coastableLength + 1e-9)
                {
                    // The 1e-9 floor on segLen stops a zero-length segment from dividing by zero;
                    // the clamp then keeps t inside the segment.
                    double localSegT = (coastableLength - consumedLength) / Math.Max(1e-9, segLen);
                    localSegT = Math.Max(0.0, Math.Min(1.0, localSegT));
                    Point3d transitionPoint = Lerp(prevPoint, currentPoint, localSegT);

                    double lastFlowScale = 1.0;
                    double lastSpeedScale = 1.0;
                    if (PrintingSettings.EnableCornerCompensation && (i2 + 1) < polyline.Count)
                    {
                        ApplyCornerComp(currentPoint, polyline[i2 + 1], prevPoint, ref lastFlowScale, ref lastSpeedScale);
                    }

                    EmitFeedIfChanged(feedCap * lastSpeedScale);
                    AddLine(transitionPoint, true, lastFlowScale);
                    // The remaining coasted segments go through the normal path below with
                    // extrusion off and no corner compensation.
                    AddLine(currentPoint, false, 1.0);
                    coastingStarted = true;
                    consumedLength += segLen;
                    i2++;
                    continue;
                }

                double flowScale = 1.0;
                double cornerSpeedScale = 1.0;
                if (!coastingStarted && PrintingSettings.EnableCornerCompensation && (i2 + 1) < polyline.Count)
                {
                    ApplyCornerComp(currentPoint, polyline[i2 + 1], prevPoint, ref flowScale, ref cornerSpeedScale);
                }

                EmitFeedIfChanged(feedCap * cornerSpeedScale);
                AddLine(currentPoint, !coastingStarted, flowScale);
                consumedLength += segLen;
                i2++;
            }

            // ===== Wipe move at end of toolpath (non-extrusion, short stroke) =====
            // Suppressed for continuous-loop toolpaths: there's no stop-and-go to wipe.
            if (!isContinuousLoop && PrintingSettings.WipeDistance > 1e-9 && polyline.Count >= 2)
            {
                Point3d last = polyline[polyline.Count - 1];
                Point3d prev = polyline[polyline.Count - 2];
                Vector3d dir = last - prev;
                if (dir.Length > 1e-12)
                {
                    dir.Unitize();
                    Point3d wipeEnd = last + dir * PrintingSettings.WipeDistance;
                    AddLine(wipeEnd, false, 1.0);
                }
            }

            // Only a loop that stays open hands its group to the next toolpath; any other toolpath
            // clears it.
            _activeContinuousGroup = isContinuousLoop ? continuousGroup : null;
        }

        /// <summary>
        /// Emit F token only if the new value differs from the last one.
        /// </summary>
        private void EmitFeedIfChanged(double f)
        {
            if (double.IsNaN(_lastFeed) || Math.Abs(f - _lastFeed) > 1e-9)
            {
                gcodeLines.Add("F" + f.ToString(NumberFormat, CultureInfo.InvariantCulture));
                _lastFeed = f;
            }
        }

        /// <summary>
        /// Read a double from a curve UserDictionary by key, tolerating multiple stored types.
        /// </summary>
        private static double? ReadUserDouble(Curve c, string key)
        {
            try
            {
                var dict = c.UserDictionary;
                if (dict == null || !dict.ContainsKey(key)) return null;
                object o = dict[key];
                if (o is double d) return d;
                if (o is float f) return f;
                if (o is int i) return i;
                // double.TryParse here uses the current culture, so the decimal separator accepted
                // from strings depends on the machine. Any read failure yields null and the
                // caller's default.
                if (o is string s && double.TryParse(s, out double sd)) return sd;
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Apply corner speed / flow compensation based on the angle at the current vertex.
        /// </summary>
        private void ApplyCornerComp(Point3d nextPoint, Point3d nextNextPoint, Point3d prevPoint,
                                     ref double flowScale, ref double speedScale)
        {
            // Geometry: cos(angle) at the corner from the two unit vectors of incoming and outgoing.
            Vector2d v1 = new Vector2d(nextPoint.X - prevPoint.X, nextPoint.Y - prevPoint.Y);
            Vector2d v2 = new Vector2d(nextNextPoint.X - nextPoint.X, nextNextPoint.Y - nextPoint.Y);
            // Degenerate segments leave the caller's scales untouched, which keeps them at 1.0.
            if (v1.Length < 1e-9 || v2.Length < 1e-9) return;
            v1.Unitize(); v2.Unitize();
            double dot = v1.X * v2.X + v1.Y * v2.Y;
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            double cornerAngleRad = Math.Acos(dot);
            double cornerAngleDeg = cornerAngleRad * 180.0 / Math.PI;

            // The angle is the change in heading, so 0° means straight on and 180° a full
            // reversal. Segments turning at least the threshold get scales clamped to 0.1–1.0 for
            // speed and 0.1–1.5 for flow.
            if (cornerAngleDeg >= Math.Max(0, PrintingSettings.CornerAngleThresholdDeg))
            {
                speedScale = Math.Max(0.1, Math.Min(1.0, PrintingSettings.CornerSpeedScale));
                flowScale  = Math.Max(0.1, Math.Min(1.5, PrintingSettings.CornerFlowScale));
            }
        }

        /// <summary>
        /// Fit a circle through start + the next two polyline points; extend through as many consecutive
        /// points as stay within `tol` of the circle AND continue turning the same direction.
        /// </summary>
        /// <returns>True if an arc was fitted; <paramref name="endIdx"/> points to the last
        ///          polyline point fully consumed by the arc.</returns>
        private static bool TryFitArcXY(Point3d start, Polyline points, int startIdx, double tol,
                                        out int endIdx, out Point3d center, out bool ccw)
        {
            endIdx = -1;
            center = Point3d.Unset;
            ccw = false;
            if (startIdx + 1 >= points.Count) return false;

            Point3d p1 = points[startIdx];
            Point3d p2 = points[startIdx + 1];
            if (!CircleFrom3(start, p1, p2, out Point3d circleCenter, out double r)) return false;

            // Require meaningful curvature and a turning direction that's consistent.
            const double minAngleRad = 5.0 * Math.PI / 180.0;  // < 5° doesn't pay back G2/G3 overhead
            Vector2d v0 = new Vector2d(p1.X - start.X, p1.Y - start.Y);
            Vector2d v1 = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
            // The sign of the cross product of the first two chords sets the turn direction; later
            // points must keep turning the same way or the fit stops.
            double cross = v0.X * v1.Y - v0.Y * v1.X;
            bool ccwSign = cross > 0;

            // Walk further while inside tolerance
            double prevA = AngleAround(circleCenter, p1);
            int lastOkay = startIdx;
            double totalAngle = 0.0;
            for (int i = startIdx + 1; i < points.Count; i++)
            {
                Point3d pi = points[i];
                // Bail if Z band changes (arc is XY-only)
                if (Math.Abs(pi.Z - start.Z) > 1e-6) break;
                double dist2D = Distance2D(circleCenter, pi);
                // A point more than tol off the radius of the three-point circle ends the arc. The
                // circle is never refitted as the arc grows.
                if (Math.Abs(dist2D - r) > tol) break;

                // Reject reversal of turn direction
                double a = AngleAround(circleCenter, pi);
                double dA = NormalizeDelta(a - prevA);
                // Points with no angular progress are accepted without affecting the direction
                // test.
                if (Math.Abs(dA) < 1e-9) { prevA = a; lastOkay = i; continue; }
                bool sameDir = (dA > 0) == ccwSign;
                if (!sameDir) break;
                totalAngle += Math.Abs(dA);
                prevA = a;
                lastOkay = i;
            }

            int finalIdx = lastOkay;
            // Arcs sweeping less than 5° are dropped, and the caller falls back to straight lines.
            if (finalIdx <= startIdx || totalAngle < minAngleRad) return false;

            endIdx = finalIdx;
            center = circleCenter;
            ccw = ccwSign;
            return true;
        }

        private static double NormalizeDelta(double a)
        {
            while (a > Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }

        private static double Distance2D(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static bool CircleFrom3(Point3d p0, Point3d p1, Point3d p2, out Point3d c, out double r)
        {
            c = Point3d.Unset; r = 0.0;
            double a = p0.X; double b = p0.Y;
            double d = p1.X; double e = p1.Y;
            double f = p2.X; double g = p2.Y;
            // den is twice the signed area of the triangle, so near-zero means collinear points
            // with no finite circle.
            double den = a * (e - g) - b * (d - f) + d * g - f * e;
            if (Math.Abs(den) < 1e-12) return false;
            double A = a * a + b * b;
            double B = d * d + e * e;
            double C = f * f + g * g;
            double cx = (A * (e - g) + B * (g - b) + C * (b - e)) / (2.0 * den);
            double cy = (A * (f - d) + B * (a - f) + C * (d - a)) / (2.0 * den);
            c = new Point3d(cx, cy, p0.Z);
            r = Distance2D(c, p0);
            return r > 1e-12;
        }

        /// <summary>
        /// Read an int from a curve UserDictionary, tolerating mixed stored types.
        /// </summary>
        private static int? ReadUserInt(Curve c, string key)
        {
            try
            {
                var dict = c.UserDictionary;
                if (dict == null || !dict.ContainsKey(key)) return null;
                object o = dict[key];
                if (o is int i) return i;
                // Non-integral stored values are rounded to the nearest integer, not truncated.
                if (o is double d) return (int)Math.Round(d);
                if (o is float f) return (int)Math.Round(f);
                if (o is string s && int.TryParse(s, out int si)) return si;
            }
            catch
            {
                // ignore
            }
            return null;
        }

        private static string ReadUserString(Curve c, string key)
        {
            try
            {
                var dict = c.UserDictionary;
                if (dict != null && dict.ContainsKey(key))
                {
                    return dict[key]?.ToString();
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        // ===== Retraction + Z-hop =====

        private void EmitRetract()
        {
            // Guarded so repeated travels never pull filament twice without an unretract in
            // between.
            if (_isRetracted) return;
            double amt = Math.Max(0, PrintingSettings.RetractionLength);
            if (amt <= 1e-9) return;
            if (PrintingSettings.UseRelativeExtrusion)
            {
                gcodeLines.Add("G1 E" + (-amt).ToString(NumberFormat, CultureInfo.InvariantCulture) + " F" + PrintingSettings.RetractionSpeed.ToString(NumberFormat, CultureInfo.InvariantCulture));
            }
            else
            {
                PrintingSettings.UpdateExtrusion(-amt);
                gcodeLines.Add("G1 E" + PrintingSettings.ExtrusionAmount.ToString(NumberFormat, CultureInfo.InvariantCulture) + " F" + PrintingSettings.RetractionSpeed.ToString(NumberFormat, CultureInfo.InvariantCulture));
            }
            // The retract carries its own F, so the cached feed is updated to stop the next print
            // move from skipping its F token.
            _lastFeed = PrintingSettings.RetractionSpeed;
            _isRetracted = true;
        }

        private void EmitUnretract()
        {
            double amt = Math.Max(0, PrintingSettings.RetractionLength);
            // With a zero length, the flag is still cleared, keeping the state consistent.
            if (amt <= 1e-9) { _isRetracted = false; return; }
            if (PrintingSettings.UseRelativeExtrusion)
            {
                gcodeLines.Add("G1 E" + amt.ToString(NumberFormat, CultureInfo.InvariantCulture) + " F" + PrintingSettings.RetractionSpeed.ToString(NumberFormat, CultureInfo.InvariantCulture));
            }
            else
            {
                PrintingSettings.UpdateExtrusion(amt);
                gcodeLines.Add("G1 E" + PrintingSettings.ExtrusionAmount.ToString(NumberFormat, CultureInfo.InvariantCulture) + " F" + PrintingSettings.RetractionSpeed.ToString(NumberFormat, CultureInfo.InvariantCulture));
            }
            _lastFeed = PrintingSettings.RetractionSpeed;
            _isRetracted = false;
        }

        /// <summary>
        /// Z-hop up before a travel.
        /// No-op when already hopped or hop height is zero.
        /// </summary>
        private void DoZHopUp()
        {
            double hop = Math.Max(0, PrintingSettings.ZHopHeight);
            if (hop <= 1e-9 || _hopActive) return;
            double z = machineSettings.CurrentPosition.Z + hop;
            MoveZRapid(z);
            _hopActive = true;
        }

        private void RaiseToTravelHeight(double targetZ)
        {
            double z = Math.Max(machineSettings.CurrentPosition.Z, targetZ);
            // Never moves down: if the nozzle is already at or above the safe height, no move is
            // made and the hop flag stays unchanged.
            if (z <= machineSettings.CurrentPosition.Z + 1e-9) return;
            MoveZRapid(z);
            _hopActive = true;
        }

        private void MoveZRapid(double z)
        {
            if (Math.Abs(machineSettings.CurrentPosition.Z - z) <= 1e-9) return;
            gcodeLines.Add("G0 Z" + z.ToString(NumberFormat, CultureInfo.InvariantCulture) + " F" + PrintingSettings.ZHopSpeed.ToString(NumberFormat, CultureInfo.InvariantCulture));
            machineSettings.CurrentPosition = new Point3d(machineSettings.CurrentPosition.X,
                                                         machineSettings.CurrentPosition.Y, z);
            _lastFeed = PrintingSettings.ZHopSpeed;
        }

        /// <summary>
        /// Emit M106 S{pwm} / M107 as a standalone command (between any toolpath). Tracks last state
        /// so we don't repeat M106 with the same value.
        /// </summary>
        private void EmitFanIfChanged(int pwm)
        {
            int target = ClampFanPwm(pwm);
            // A negative value after clamping means "no fan command". Zero is sent as M107 rather
            // than M106 S0.
            if (target < 0) return; // negative means no fan command
            if (_lastFanPwm == target) return;
            gcodeLines.Add(target == 0 ? "M107" : $"M106 S{target}");
            _lastFanPwm = target;
            PrintingSettings.ActiveFanPwm = target;
        }

        private void EmitExtruderTempIfChanged(double extruderTemp)
        {
            // Non-positive or non-finite temperatures are ignored, so an invalid bridge value
            // never turns the heater off.
            if (extruderTemp <= 0 || double.IsNaN(extruderTemp) || double.IsInfinity(extruderTemp))
                return;
            if (!double.IsNaN(_lastExtruderTemp) && Math.Abs(_lastExtruderTemp - extruderTemp) <= 1e-9)
                return;

            gcodeLines.Add("M104 S" + extruderTemp.ToString(NumberFormat, CultureInfo.InvariantCulture));
            _lastExtruderTemp = extruderTemp;
            PrintingSettings.ActiveExtruderTemp = extruderTemp;
        }

        private double ResolveInitialExtruderTemp()
        {
            double preset = PrintingSettings.ActiveExtruderTemp;
            if (!double.IsNaN(preset) && !double.IsInfinity(preset) && preset > 0)
                return preset;
            return PrintingSettings.ExtruderTemp;
        }

        private static int ClampFanPwm(int pwm)
        {
            if (pwm < 0) return -1;
            if (pwm > 255) return 255;
            return pwm;
        }

        private static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            return new Point3d(
                a.X + (b.X - a.X) * t,
                a.Y + (b.Y - a.Y) * t,
                a.Z + (b.Z - a.Z) * t);
        }

        internal static double AngleAround(Point3d center, Point3d p) => Math.Atan2(p.Y - center.Y, p.X - center.X);
    }
}
