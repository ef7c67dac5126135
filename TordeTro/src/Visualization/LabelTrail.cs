/*
 * A text label at a point that ages by the time passed to Update; it fades linearly from opaque to
 * transparent over MaxLifetime seconds and counts as expired once its age passes that limit.
 */
using System;
using System.Drawing;
using Rhino.Geometry;

namespace TordeTro.Visualization
{
    public class LabelTrail
    {
        public Point3d Position;
        public string Label;
        public Color Color;

        public double TimeAlive;
        public const double MaxLifetime = 3.0;

        public LabelTrail(Point3d position, string label, Color color)
        {
            Position = position;
            Label = label;
            Color = color;
            TimeAlive = 0.0;
        }

        public void Update(double dt)
        {
            TimeAlive += dt;
        }

        public bool IsExpired => TimeAlive > MaxLifetime;

        /// <summary>
        /// At 1.5 s of age this gives 0.5; past 3 s the clamp holds it at 0.
        /// </summary>
        public float Opacity => (float)Math.Max(0, 1.0 - TimeAlive / MaxLifetime);
    }
}
