using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TordeTro
{
    public class ExtrusionManager
    {
        private double filamentDiameter;
        private double nozzleDiameter;
        private double layerHeight;

        public ExtrusionManager(double filamentDiameter, double nozzleDiameter, double layerHeight)
        {
            this.filamentDiameter = filamentDiameter;
            this.nozzleDiameter = nozzleDiameter;
            this.layerHeight = layerHeight;
        }

        /// <summary>
        /// Uses the active document's tolerances, so a document must be open. A result that is not
        /// a single polyline throws and ends the calling solve.
        /// </summary>
        public Polyline ConvertCurveToPolyline(Curve curve)
        {
            // Convert a curve to a polyline with the given tolerance
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Zero minimum and maximum segment lengths put no limit on segment length.
            PolylineCurve polylineCurve = curve.ToPolyline(tolerance, RhinoDoc.ActiveDoc.ModelAngleToleranceRadians, 0, 0);

            Polyline polyline;
            if (!polylineCurve.TryGetPolyline(out polyline))
            {
                throw new InvalidOperationException("Failed to convert curve to polyline.");
            }
            return polyline;
        }

        /// <summary>
        /// Emits one G1 per segment, to its end point. E is that segment's own amount, not a
        /// running total. Layer 0.2 and nozzle 0.4 give 0.08 per unit length, so a 10 long segment
        /// gives 0.8. A 1.75 filament has area about 2.405, so E is about 0.333. A polyline with
        /// fewer than two points adds nothing.
        /// </summary>
        public void PrepareGcodeData(Polyline polyline, System.Text.StringBuilder gcode)
        {
            // Prepare G-code data from a polyline, considering filament and nozzle dimensions
            double filamentRadius = filamentDiameter / 2.0;

            for (int i = 0; i < polyline.Count - 1; i++)
            {
                Point3d startPoint = polyline[i];
                Point3d endPoint = polyline[i + 1];

                // Calculate segment length
                double segmentLength = startPoint.DistanceTo(endPoint);

                // Calculate volume of material to be extruded
                double extrusionWidth = layerHeight * nozzleDiameter;
                double volumeToExtrude = segmentLength * extrusionWidth;

                // Calculate cross-sectional area of the filament
                double filamentArea = Math.PI * Math.Pow(filamentRadius, 2);

                // Calculate amount of filament to be extruded
                double extrusionAmount = volumeToExtrude / filamentArea;

                gcode.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "G1 X{0:F2} Y{1:F2} Z{2:F2} E{3:F3}", endPoint.X, endPoint.Y, endPoint.Z, extrusionAmount));
            }
        }
    }
}
