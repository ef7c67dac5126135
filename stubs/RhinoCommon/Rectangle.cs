// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Rectangle3d.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>A rectangle on a plane, given by its X and Y intervals in plane coordinates.</summary>
    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => System.Math.Abs(X.Length);
        public double Height => System.Math.Abs(Y.Length);
        public double Area => Width * Height;
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);

        /// <summary>Corner 0..3 counter-clockwise from (X.T0, Y.T0).</summary>
        public Point3d Corner(int index) =>
            Plane.PointAt(index == 1 || index == 2 ? X.T1 : X.T0, index >= 2 ? Y.T1 : Y.T0);

        public PolylineCurve ToPolyline() => new PolylineCurve(new List<Point3d> { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        public NurbsCurve ToNurbsCurve() => IsValid ? new Polyline(ToPolyline().P).ToNurbsCurve() : null;
        public override string ToString() => $"Rectangle {Width}x{Height} at {Center}";
    }
}
