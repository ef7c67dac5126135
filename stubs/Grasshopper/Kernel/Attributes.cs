// Stand-in for the Grasshopper host: object attributes. Layout computes bounds; nothing is painted on screen.
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        void PerformLayout();
        void ExpireLayout();
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    public static class GH_FontServer
    {
        private static Font s_standard;
        public static Font Standard => s_standard ?? (s_standard = new Font(FontFamily.GenericSansSerif, 8f));
        private static Font s_small;
        public static Font Small => s_small ?? (s_small = new Font(FontFamily.GenericSansSerif, 7f));
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool LayoutExpired { get; private set; } = true;

        public void PerformLayout() { Layout(); LayoutExpired = false; }
        public void ExpireLayout() => LayoutExpired = true;
        protected virtual void Layout() => Bounds = new RectangleF(Pivot.X, Pivot.Y, 50, 20);
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    /// <summary>A component's box: 120 wide, 20 high for each row of its longer side of parameters.</summary>
    public class GH_ComponentAttributes : GH_Attributes<GH_Component>
    {
        public GH_ComponentAttributes(GH_Component owner) : base(owner) { }
        protected override void Layout()
        {
            int rows = System.Math.Max(2, System.Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 120, rows * 20);
        }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }
}
