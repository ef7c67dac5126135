/*
 * Turns each toolpath curve into drag-knife G-code lines. The curve is flattened to a polyline,
 * and the knife travels to its first vertex and plunges to cut depth. It then follows the
 * remaining vertices at that depth and optionally retracts. Every move is appended to the shared
 * line list and updates the settings' current position, which later moves read to decide whether a
 * retract, travel or plunge is needed. Two flags carry state across calls, so one writer instance
 * should process a job's paths in order.
 */
using System;
using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    public class DragKnifeGCodeWriter : BaseGCodeWriter
    {
        /// <summary>
        /// Tracks whether the on command was emitted, so it is not repeated and off is written only
        /// after an on.
        /// </summary>
        private bool _oscillationEnabled;
        /// <summary>
        /// False until the first path start is reached, so the first path always retracts to safe
        /// height even when LiftBetweenPaths is off.
        /// </summary>
        private bool _hasPositioned;

        public DragKnifeGCodeWriter(DragKnifeGCodeSettings settings) : base(settings)
        {
        }

        /// <summary>
        /// Casts the base settings back to the drag-knife type handed to the constructor.
        /// </summary>
        private DragKnifeGCodeSettings DragKnifeSettings => (DragKnifeGCodeSettings)machineSettings;

        private void AddLinearMove(Point3d endPoint)
        {
            // Invariant culture keeps a dot as the decimal separator in coordinates regardless of
            // system locale.
            gcodeLines.Add($"G1 X{endPoint.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{endPoint.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{endPoint.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            machineSettings.CurrentPosition = endPoint;
        }

        public override void AddToolpath(Curve toolpath, double tolerance)
        {
            // Falls back to one degree when no Rhino document is open.
            double angleTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            double minSegmentLength = 0.0;
            double maxSegmentLength = double.MaxValue;

            // The chordal tolerance comes from the caller, and no limits are placed on segment
            // length.
            Rhino.Geometry.PolylineCurve curvePolyline = toolpath.ToPolyline(
                tolerance,
                angleTolerance,
                minSegmentLength,
                maxSegmentLength);

            // Try to get polyline from the polyline curve
            if (!curvePolyline.TryGetPolyline(out var polyline))
            {
                // A failed conversion aborts the whole toolpath with an exception instead of
                // writing partial moves.
                throw new InvalidOperationException("Failed to convert curve to polyline.");
            }

            if (polyline.Count == 0)
                return;

            var start = polyline[0];
            // Travel comes before the plunge, at whatever height MoveToPathStart leaves the knife.
            MoveToPathStart(start, tolerance);

            if (DragKnifeSettings.OscillationBeforePlunge)
            {
                EmitOscillationOn();
                LowerToCutDepth(tolerance);
            }
            else
            {
                LowerToCutDepth(tolerance);
                EmitOscillationOn();
            }

            // Vertex 0 was reached by the travel and plunge, so cutting starts at index 1. Each
            // vertex keeps its X and Y but takes CutDepth as Z, which flattens any 3D curve.
            for (int i = 1; i < polyline.Count; i++)
            {
                var point = polyline[i];
                AddLinearMove(new Point3d(point.X, point.Y, DragKnifeSettings.CutDepth));
            }

            // Oscillation is switched off before any retract, so the lift runs without it.
            EmitOscillationOff();

            if (DragKnifeSettings.LiftBetweenPaths)
            {
                RaiseToSafeHeight(tolerance);
            }
        }

        public override void SetInitialConditions(Point3d startPosition)
        {
            base.SetInitialConditions(startPosition);
        }

        private void MoveToPathStart(Point3d startPoint, double tolerance)
        {
            // On the first path, or whenever lifting is enabled, the knife retracts first.
            // Otherwise it stays at its current Z, and the G0 below then travels at cut depth.
            if (!_hasPositioned || DragKnifeSettings.LiftBetweenPaths)
            {
                RaiseToSafeHeight(tolerance);
            }

            var currentPosition = machineSettings.CurrentPosition;
            // After a retract, an invalid position has been replaced with (0, 0, SafeHeight), so
            // the target normally takes the current Z. The SafeHeight branch covers a position
            // that is still invalid at this point.
            var rapidTarget = new Point3d(startPoint.X, startPoint.Y, currentPosition.IsValid ? currentPosition.Z : machineSettings.SafeHeight);
            // The travel move is skipped when the knife is already within tolerance of the start,
            // for example when one path ends where the next begins.
            if (!currentPosition.IsValid || currentPosition.DistanceTo(rapidTarget) > tolerance)
            {
                gcodeLines.Add($"G0 X{rapidTarget.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{rapidTarget.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{rapidTarget.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
                machineSettings.CurrentPosition = rapidTarget;
            }

            _hasPositioned = true;
        }

        private void LowerToCutDepth(double tolerance)
        {
            var currentPosition = machineSettings.CurrentPosition;
            // Without a known position, the plunge assumes X0 Y0 at safe height and is written
            // there.
            if (!currentPosition.IsValid)
            {
                currentPosition = new Point3d(0.0, 0.0, machineSettings.SafeHeight);
            }

            // No line is written if the knife is already at cut depth within tolerance, as on a
            // following path when lifting is off.
            if (Math.Abs(currentPosition.Z - DragKnifeSettings.CutDepth) <= tolerance)
                return;

            var plungeTarget = new Point3d(currentPosition.X, currentPosition.Y, DragKnifeSettings.CutDepth);
            // The plunge is a feed move (G1) straight down at the current X and Y.
            gcodeLines.Add($"G1 X{plungeTarget.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{plungeTarget.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{plungeTarget.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            machineSettings.CurrentPosition = plungeTarget;
        }

        private void RaiseToSafeHeight(double tolerance)
        {
            var currentPosition = machineSettings.CurrentPosition;
            if (!currentPosition.IsValid)
            {
                // An unknown position is only recorded as (0, 0, SafeHeight); no retract line is
                // written for it.
                machineSettings.CurrentPosition = new Point3d(0.0, 0.0, machineSettings.SafeHeight);
                return;
            }

            if (Math.Abs(currentPosition.Z - machineSettings.SafeHeight) <= tolerance)
                return;

            var retractTarget = new Point3d(currentPosition.X, currentPosition.Y, machineSettings.SafeHeight);
            // The retract is a rapid G0 straight up at the current X and Y.
            gcodeLines.Add($"G0 X{retractTarget.X.ToString(NumberFormat, CultureInfo.InvariantCulture)} Y{retractTarget.Y.ToString(NumberFormat, CultureInfo.InvariantCulture)} Z{retractTarget.Z.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
            machineSettings.CurrentPosition = retractTarget;
        }

        private void EmitOscillationOn()
        {
            // Nothing is written when oscillation is disabled, the on command is blank, or
            // oscillation is already on.
            if (!DragKnifeSettings.EnableOscillation
                || string.IsNullOrWhiteSpace(DragKnifeSettings.OscillationOnCommand)
                || _oscillationEnabled)
            {
                return;
            }

            gcodeLines.Add(DragKnifeSettings.OscillationOnCommand.Trim());
            _oscillationEnabled = true;
        }

        private void EmitOscillationOff()
        {
            if (!_oscillationEnabled)
                return;

            // A blank off command still clears the flag, so the next path can emit the on command
            // again.
            if (!string.IsNullOrWhiteSpace(DragKnifeSettings.OscillationOffCommand))
            {
                gcodeLines.Add(DragKnifeSettings.OscillationOffCommand.Trim());
            }

            _oscillationEnabled = false;
        }
    }
}
