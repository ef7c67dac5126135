// Part of the stand-in for RhinoCommon written for this project's callers: a rectangle in a plane.
namespace Rhino.Geometry
{
    /// <summary>A rectangle given by a plane and its X and Y extents in plane coordinates.</summary>
    public struct Rectangle3d
    {
        private Plane _plane;
        private Interval _x, _y;

        public Rectangle3d(Plane plane, Interval width, Interval height)
        {
            _plane = plane; _x = width; _y = height;
        }

        public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);

        public Plane Plane => _plane;
        public Interval X => _x;
        public Interval Y => _y;
        public double Width => System.Math.Abs(_x.Length);
        public double Height => System.Math.Abs(_y.Length);
        public bool IsValid => _plane.IsValid && _x.IsValid && _y.IsValid;

        public override string ToString() => IsValid ? $"Rectangle (W:{Width} H:{Height})" : "Invalid Rectangle";
    }
}
