// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Rectangle3d.
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A rectangle on a plane, spanning the X and Y intervals of the plane's axes.</summary>
    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }

        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public double Width => System.Math.Abs(X.Length);
        public double Height => System.Math.Abs(Y.Length);

        /// <summary>Corners counter-clockwise from (X.T0, Y.T0).</summary>
        public Point3d Corner(int index)
        {
            double u = index == 1 || index == 2 ? X.T1 : X.T0;
            double v = index >= 2 ? Y.T1 : Y.T0;
            return Plane.PointAt(u, v);
        }

        public override string ToString() => !IsValid ? "Invalid Rectangle"
            : string.Format(CultureInfo.InvariantCulture, "Rectangle (W = {0:0.###}, H = {1:0.###}) from {2} to {3}", Width, Height, Corner(0), Corner(2));
    }
}
