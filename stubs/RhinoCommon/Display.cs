// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: viewport display (draws nothing) and text dots.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple = 0, ControlPoint = 1, ActivePoint = 2, X = 3, RoundSimple = 4, RoundControlPoint = 5, RoundActivePoint = 6 }

    /// <summary>The viewport's drawing pipeline: there is no viewport here, so every draw call draws nothing.</summary>
    public class DisplayPipeline
    {
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
    }
}

namespace Rhino.Geometry
{
    /// <summary>A text label pinned at a point.</summary>
    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
    }
}
