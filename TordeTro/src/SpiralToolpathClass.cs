// TordeTro compute pipeline (Spiral toolpath c# file)
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    /// <summary>
    /// Public class encapsulating logic for generating a planar, inward--to-Outward spiral toolpath.
    /// The spiral moves from the start radius to the end radius, with a radial step based on the 
    /// specified stepover percentage applied to the tool diameter.
    /// </summary>
    public static class SpiralToolpathClass
    {
        /// <summary>
        /// Returns an Archimedean spiral polyline in the XY plane at center.Z that grows by one
        /// radialStep each full turn. It returns null when endRadius is not larger than
        /// startRadius.
        /// </summary>
        public static Curve Create2DSpiralToolpath(Point3d center, double startRadius, double endRadius, double toolDiameter, double stepover)
        {
            // Clamp stepover value between 0.01 and 1.0 (i.e., 1% to 100%)  
            stepover = Math.Max(0.01, Math.Min(1.0, stepover));

            // With stepover clamped, radialStep is 0 only when toolDiameter is 0, and negative
            // when toolDiameter is negative; both return null.
            double radialStep = toolDiameter * stepover;

            // Equal radii would give zero turns, so that case is rejected too.
            if (endRadius <= startRadius || radialStep <= 0)
                return null;

            // Calculate the number of steps needed to complete the spiral
            double totalRadialDistance = endRadius - startRadius;
            // This is the number of full turns. Example: radii 3 to 53 with a 6 mm tool at 0.8
            // stepover gives a 4.8 step and 50/4.8 ≈ 10.4 turns.
            double totalSteps = totalRadialDistance / radialStep;

            // 100 points per turn means a 3.6° angular step; on large radii the chords get long,
            // for example about 3.1 units at r = 50.
            int pointsPerCircle = 100; // Fixed number of points per full circle for smoothness  
            // The cap cuts the spiral short instead of coarsening it, so when there are more than
            // 100 turns the outer radius is never reached.
            int maxPoints = 10000; // Cap to prevent extreme memory usage  
            // The cast truncates, so a part of a turn below 0.01 is dropped; the loop below adds
            // one extra point.
            int totalPoints = Math.Min((int)(totalSteps * pointsPerCircle), maxPoints);

            // The loop adds totalPoints + 1 points, so the list grows once beyond this capacity.
            List<Point3d> spiralPoints = new List<Point3d>(totalPoints);

            for (int i = 0; i <= totalPoints; i++)
            {
                // t counts turns, so the radius grows linearly with angle.
                double t = (double)i / pointsPerCircle; // Normalized step along the spiral (accumulates radial movement)  
                // Example: i = 250 gives t = 2.5 and radius = start + 2.5 × radialStep.
                double currentRadius = startRadius + t * radialStep;
                double angle = i * 2 * Math.PI / pointsPerCircle; // Move around in a complete circle per step  

                double x = center.X + currentRadius * Math.Cos(angle);
                double y = center.Y + currentRadius * Math.Sin(angle);

                // Every point shares center.Z, so the result is planar and is later projected onto
                // the surface.
                spiralPoints.Add(new Point3d(x, y, center.Z));
            }

            // Convert SystemGeneric list to IEnumerable for the polyline creation
            return spiralPoints.Count > 1 ? new PolylineCurve(spiralPoints) : null;
        }
    }
}
