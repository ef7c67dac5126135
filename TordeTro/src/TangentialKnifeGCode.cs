/*
 * Generates G-code for a tangential knife, whose blade turns about a rotary axis to follow the
 * cutting direction. TangentialKnifeGCodeSettings holds the job options and writes the header.
 * TangentialKnifeGCodeWriter flattens each curve to a polyline, computes one heading per segment,
 * and emits travel, plunge, blade rotation and cutting moves. The last position is kept in the
 * shared settings, while blade angle and oscillation state live in the writer, so successive
 * AddToolpath calls continue from where the previous path ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    public class TangentialKnifeGCodeSettings : BaseGCodeSettings
    {
        public double CutDepth { get; set; }
        public bool LiftBetweenPaths { get; set; } = true;
        public string RotationAxisLetter { get; set; } = "C";
        public double AngleOffsetDegrees { get; set; }
        public bool InvertRotationDirection { get; set; }
        public bool UseUnsignedAngles { get; set; }
        public bool LiftAtSharpTurns { get; set; } = true;
        public double SharpTurnAngleDegrees { get; set; } = 45.0;
        public bool EnableOscillation { get; set; }
        public string OscillationOnCommand { get; set; } = string.Empty;
        public string OscillationOffCommand { get; set; } = string.Empty;
        public bool OscillationBeforePlunge { get; set; } = false;

        /// <summary>
        /// The G-code text goes into a fresh StringBuilder, so appending to the copy leaves the
        /// original untouched.
        /// </summary>
        public override BaseGCodeSettings Duplicate()
        {
            return new TangentialKnifeGCodeSettings
            {
                FeedRate = FeedRate,
                CoordMode = CoordMode,
                Plane = Plane,
                Unit = Unit,
                CurrentPosition = CurrentPosition,
                SafeHeight = SafeHeight,
                IncludeHoming = IncludeHoming,
                CutDepth = CutDepth,
                LiftBetweenPaths = LiftBetweenPaths,
                RotationAxisLetter = RotationAxisLetter,
                AngleOffsetDegrees = AngleOffsetDegrees,
                InvertRotationDirection = InvertRotationDirection,
                UseUnsignedAngles = UseUnsignedAngles,
                LiftAtSharpTurns = LiftAtSharpTurns,
                SharpTurnAngleDegrees = SharpTurnAngleDegrees,
                EnableOscillation = EnableOscillation,
                OscillationOnCommand = OscillationOnCommand,
                OscillationOffCommand = OscillationOffCommand,
                OscillationBeforePlunge = OscillationBeforePlunge,
                GCode = new StringBuilder(GCode.ToString())
            };
        }

        /// <summary>
        /// ZX selects G18 and any other non-XY plane G19; the feed rate is written with two
        /// decimals in invariant culture.
        /// </summary>
        public override void InitializeGCodeStream()
        {
            StringBuilder prefix = new StringBuilder();
            if (IncludeHoming)
            {
                prefix.AppendLine("G28 ; Home all axes");
            }

            prefix.AppendLine(Unit == Units.Metric ? "G21 ; Set units to millimeters" : "G20 ; Set units to inches");
            prefix.AppendLine(CoordMode == CoordinateMode.Absolute ? "G90 ; Set to Absolute Positioning" : "G91 ; Set to Incremental Positioning");
            prefix.AppendLine(Plane == PlaneSelection.XY ? "G17 ; Select XY Plane" : (Plane == PlaneSelection.ZX ? "G18 ; Select ZX Plane" : "G19 ; Select YZ Plane"));
            prefix.AppendLine($"F{FeedRate.ToString("F2", CultureInfo.InvariantCulture)} ; Set feed rate");
            GCode.Append(prefix.ToString());
        }
    }

    public class TangentialKnifeGCodeWriter : BaseGCodeWriter
    {
        /// <summary>
        /// Resolved once, so later edits to RotationAxisLetter do not reach this writer.
        /// </summary>
        private readonly char _rotationAxis;
        /// <summary>
        /// Set after the on command is written and cleared on off, which stops duplicate on and off
        /// lines.
        /// </summary>
        private bool _oscillationEnabled;
        /// <summary>
        /// False until the first start move, forcing a lift before the first travel regardless of
        /// LiftBetweenPaths.
        /// </summary>
        private bool _hasPositioned;
        /// <summary>
        /// Last emitted angle in controller units (after inversion, offset and wrapping); NaN means
        /// none yet, so the first rotation is always written.
        /// </summary>
        private double _currentAngle = double.NaN;

        public TangentialKnifeGCodeWriter(TangentialKnifeGCodeSettings settings) : base(settings)
        {
            _rotationAxis = ResolveAxisLetter(settings.RotationAxisLetter);
        }

        /// <summary>
        /// The constructor accepts only TangentialKnifeGCodeSettings and hands it to the base,
        /// which is what makes this cast hold.
        /// </summary>
        private TangentialKnifeGCodeSettings TangentialSettings => (TangentialKnifeGCodeSettings)machineSettings;

        public override void AddToolpath(Curve toolpath, double tolerance)
        {
            if (toolpath == null)
                return;

            // Uses the active document's angle tolerance, or one degree when no document is open.
            // A curve that cannot become one polyline throws; one with fewer than two distinct
            // points emits nothing.
            double angleTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            PolylineCurve polylineCurve = toolpath.ToPolyline(tolerance, angleTolerance, 0.0, double.MaxValue);
            if (polylineCurve == null || !polylineCurve.TryGetPolyline(out Polyline polyline))
            {
                throw new InvalidOperationException("Failed to convert tangential knife toolpath to polyline.");
            }

            List<Point3d> points = ToDistinctPoints(polyline, tolerance);
            if (points.Count < 2)
            {
                return;
            }

            // Headings are measured in world XY, matching the X and Y coordinates of the moves.
            List<double> segmentHeadings = BuildSegmentHeadings(points, Plane.WorldXY);
            // Heading i belongs to the segment from points[i] to points[i + 1], which the cut loop
            // below relies on.
            if (segmentHeadings.Count == 0)
            {
                return;
            }

            // The blade is rapid-rotated to the first heading while still raised, before the
            // plunge.
            MoveToPathStart(points[0], tolerance);
            RotateToAngle(segmentHeadings[0], rapid: true);

            if (TangentialSettings.OscillationBeforePlunge)
            {
                EmitOscillationOn();
                LowerToCutDepth(tolerance);
            }
            else
            {
                LowerToCutDepth(tolerance);
                EmitOscillationOn();
            }

            for (int i = 0; i < segmentHeadings.Count; i++)
            {
                if (i > 0)
                {
                    HandleCornerRotation(segmentHeadings[i], tolerance);
                }

                // Z is always CutDepth, so only the curve's X and Y are followed.
                AddLinearMove(new Point3d(points[i + 1].X, points[i + 1].Y, TangentialSettings.CutDepth));
            }

            EmitOscillationOff();

            // Without lifting, the knife stays at depth and travels to the next path's start
            // there.
            if (TangentialSettings.LiftBetweenPaths)
            {
                RaiseToSafeHeight(tolerance);
            }
        }

        /// <summary>
        /// The turn is measured in controller units and wrapped to (-180, 180] before taking its
        /// size: current 170 and next -170 give -340, which wraps to 20. Turns at or above
        /// SharpTurnAngleDegrees with LiftAtSharpTurns set stop oscillation, lift, rotate rapidly
        /// and plunge again; smaller turns rotate with G1 at depth.
        /// </summary>
        private void HandleCornerRotation(double nextAngle, double tolerance)
        {
            double delta = Math.Abs(NormalizeAngleDegrees(FormatControllerAngle(nextAngle) - _currentAngle));
            if (TangentialSettings.LiftAtSharpTurns && delta >= TangentialSettings.SharpTurnAngleDegrees)
            {
                EmitOscillationOff();
                RaiseToSafeHeight(tolerance);
                RotateToAngle(nextAngle, rapid: true);
                if (TangentialSettings.OscillationBeforePlunge)
                {
                    EmitOscillationOn();
                    LowerToCutDepth(tolerance);
                }
                else
                {
                    LowerToCutDepth(tolerance);
                    EmitOscillationOn();
                }
                return;
            }

            RotateToAngle(nextAngle, rapid: false);
        }

        /// <summary>
        /// An unknown position targets SafeHeight, and the rapid move is skipped when already
        /// within tolerance of the start.
        /// </summary>
        private void MoveToPathStart(Point3d startPoint, double tolerance)
        {
            if (!_hasPositioned || TangentialSettings.LiftBetweenPaths)
            {
                RaiseToSafeHeight(tolerance);
            }

            Point3d current = machineSettings.CurrentPosition;
            Point3d target = new Point3d(startPoint.X, startPoint.Y, current.IsValid ? current.Z : machineSettings.SafeHeight);
            if (!current.IsValid || current.DistanceTo(target) > tolerance)
            {
                gcodeLines.Add($"G0 X{target.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{target.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{target.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                machineSettings.CurrentPosition = target;
            }

            _hasPositioned = true;
        }

        /// <summary>
        /// Assumes the origin at safe height when the position is unknown, and writes nothing when
        /// already within tolerance of CutDepth.
        /// </summary>
        private void LowerToCutDepth(double tolerance)
        {
            Point3d current = machineSettings.CurrentPosition;
            if (!current.IsValid)
            {
                current = new Point3d(0.0, 0.0, machineSettings.SafeHeight);
            }

            if (Math.Abs(current.Z - TangentialSettings.CutDepth) <= tolerance)
            {
                return;
            }

            Point3d target = new Point3d(current.X, current.Y, TangentialSettings.CutDepth);
            gcodeLines.Add($"G1 X{target.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{target.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{target.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            machineSettings.CurrentPosition = target;
        }

        /// <summary>
        /// With an unknown position nothing is emitted; the machine is assumed at the origin at
        /// safe height and that is recorded, giving later moves a valid start.
        /// </summary>
        private void RaiseToSafeHeight(double tolerance)
        {
            Point3d current = machineSettings.CurrentPosition;
            if (!current.IsValid)
            {
                machineSettings.CurrentPosition = new Point3d(0.0, 0.0, machineSettings.SafeHeight);
                return;
            }

            if (Math.Abs(current.Z - machineSettings.SafeHeight) <= tolerance)
            {
                return;
            }

            Point3d target = new Point3d(current.X, current.Y, machineSettings.SafeHeight);
            gcodeLines.Add($"G0 X{target.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{target.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{target.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            machineSettings.CurrentPosition = target;
        }

        /// <summary>
        /// Skips the move unless the wrapped difference exceeds 1e-6, so 180 and -180 count as one
        /// angle.
        /// </summary>
        private void RotateToAngle(double angleDegrees, bool rapid)
        {
            double controllerAngle = FormatControllerAngle(angleDegrees);
            if (!double.IsNaN(_currentAngle) && Math.Abs(NormalizeAngleDegrees(controllerAngle - _currentAngle)) <= 1e-6)
            {
                return;
            }

            string command = rapid ? "G0" : "G1";
            gcodeLines.Add($"{command} {_rotationAxis}{controllerAngle.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            _currentAngle = controllerAngle;
        }

        private void AddLinearMove(Point3d endPoint)
        {
            gcodeLines.Add($"G1 X{endPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{endPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{endPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            machineSettings.CurrentPosition = endPoint;
        }

        private void EmitOscillationOn()
        {
            if (!TangentialSettings.EnableOscillation ||
                string.IsNullOrWhiteSpace(TangentialSettings.OscillationOnCommand) ||
                _oscillationEnabled)
            {
                return;
            }

            gcodeLines.Add(TangentialSettings.OscillationOnCommand.Trim());
            _oscillationEnabled = true;
        }

        /// <summary>
        /// Clears the flag even without an off command, so the next path can send the on command
        /// again.
        /// </summary>
        private void EmitOscillationOff()
        {
            if (!_oscillationEnabled)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(TangentialSettings.OscillationOffCommand))
            {
                gcodeLines.Add(TangentialSettings.OscillationOffCommand.Trim());
            }

            _oscillationEnabled = false;
        }

        /// <summary>
        /// Drops points within tolerance of the last kept one: with 0.01, (0,0), (0.005,0), (1,0)
        /// keeps (0,0) and (1,0), leaving no zero-length segments.
        /// </summary>
        private static List<Point3d> ToDistinctPoints(Polyline polyline, double tolerance)
        {
            List<Point3d> points = new List<Point3d>(polyline.Count);
            foreach (Point3d point in polyline)
            {
                if (points.Count == 0 || points[points.Count - 1].DistanceTo(point) > tolerance)
                {
                    points.Add(point);
                }
            }

            return points;
        }

        /// <summary>
        /// Angles are degrees in (-180, 180] from the plane's X axis toward its Y axis: (1,1) gives
        /// 45, (-1,0) gives 180.
        /// </summary>
        private static List<double> BuildSegmentHeadings(IReadOnlyList<Point3d> points, Plane plane)
        {
            List<double> headings = new List<double>(Math.Max(0, points.Count - 1));
            for (int i = 0; i < points.Count - 1; i++)
            {
                Vector3d direction = points[i + 1] - points[i];
                if (!direction.Unitize())
                {
                    continue;
                }

                double angle = Math.Atan2(direction * plane.YAxis, direction * plane.XAxis) * 180.0 / Math.PI;
                headings.Add(angle);
            }

            return headings;
        }

        /// <summary>
        /// Takes the first non-space character upper-cased; blank or non-letter input gives C, so "
        /// a4" gives A and "4" gives C.
        /// </summary>
        private static char ResolveAxisLetter(string axis)
        {
            if (string.IsNullOrWhiteSpace(axis))
            {
                return 'C';
            }

            char normalized = char.ToUpperInvariant(axis.Trim()[0]);
            return char.IsLetter(normalized) ? normalized : 'C';
        }

        /// <summary>
        /// 540 becomes 180, and -180 also becomes 180.
        /// </summary>
        private static double NormalizeAngleDegrees(double angle)
        {
            while (angle <= -180.0) angle += 360.0;
            while (angle > 180.0) angle -= 360.0;
            return angle;
        }

        /// <summary>
        /// Negates if inverted, adds the offset, then wraps to (-180, 180] or, for unsigned angles,
        /// [0, 360). Heading 100, inverted, offset 90 gives -10: sent as -10 signed, or 350
        /// unsigned because % keeps the sign and the negative remainder is raised by 360.
        /// </summary>
        private double FormatControllerAngle(double geometricAngle)
        {
            double adjusted = TangentialSettings.InvertRotationDirection ? -geometricAngle : geometricAngle;
            adjusted += TangentialSettings.AngleOffsetDegrees;

            if (!TangentialSettings.UseUnsignedAngles)
            {
                return NormalizeAngleDegrees(adjusted);
            }

            adjusted %= 360.0;
            if (adjusted < 0.0)
            {
                adjusted += 360.0;
            }

            return adjusted;
        }
    }
}
