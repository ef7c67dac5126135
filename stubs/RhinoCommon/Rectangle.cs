// Part of the stand-in for RhinoCommon written for this project's callers: a rectangle on a plane.
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>The region X by Y in plane coordinates of Plane.</summary>
    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Rectangle (X {0} to {1}, Y {2} to {3})", X.Min, X.Max, Y.Min, Y.Max);
    }
}
