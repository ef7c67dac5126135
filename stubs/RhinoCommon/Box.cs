// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: Box.
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A box given by a plane and three intervals along its axes.</summary>
    public struct Box
    {
        public Box(BoundingBox bbox)
        {
            Plane = Plane.WorldXY;
            X = new Interval(bbox.Min.X, bbox.Max.X);
            Y = new Interval(bbox.Min.Y, bbox.Max.Y);
            Z = new Interval(bbox.Min.Z, bbox.Max.Z);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid;
        public static Box Unset => new Box { Plane = Plane.WorldXY, X = Interval.Unset, Y = Interval.Unset, Z = Interval.Unset };

        public override string ToString() => IsValid
            ? string.Format(CultureInfo.InvariantCulture, "Box [{0:0.###} x {1:0.###} x {2:0.###}]", X.Length, Y.Length, Z.Length)
            : "Invalid Box";
    }
}
