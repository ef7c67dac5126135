// Part of the stand-in for RhinoCommon written for this project's callers: the viewport's display pipeline, which draws nothing.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayPipeline
    {
        public void DrawCurve(Curve curve, Color color, int thickness) { }
    }
}
