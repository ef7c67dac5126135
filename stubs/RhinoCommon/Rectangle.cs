// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Rectangle3d.
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A rectangle in a plane, spanning an X and a Y interval of plane coordinates.</summary>
    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);

        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public double Width => System.Math.Abs(X.Length);
        public double Height => System.Math.Abs(Y.Length);
        public override string ToString() => IsValid
            ? string.Format(CultureInfo.InvariantCulture, "Rectangle (W = {0:0.###}, H = {1:0.###})", Width, Height)
            : "Invalid Rectangle";
    }
}
