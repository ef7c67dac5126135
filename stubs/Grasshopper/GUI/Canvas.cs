// Stand-in for the Grasshopper host: the canvas and its mouse events; a canvas that paints nothing.
using System.Drawing;
using System.Windows.Forms;

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(PointF canvasLocation, MouseButtons button = MouseButtons.Left) { CanvasLocation = canvasLocation; Button = button; }
        public PointF CanvasLocation { get; }
        public MouseButtons Button { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { First, Groups, Wires, Objects, Overlay, Last }
    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }

    public class GH_Canvas
    {
        public int RegenCount { get; private set; }
        public void ScheduleRegen(int delay) => RegenCount++;
        public void Refresh() => RegenCount++;
    }
}
