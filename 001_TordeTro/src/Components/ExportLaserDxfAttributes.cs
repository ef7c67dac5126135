using System;
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace TordeTro.Components
{
    /// <summary>
    /// The Save button under Export Laser DXF, laid out and answered as the Save button of Export
    /// GCode: a click writes the cached DXF.
    /// </summary>
    public class ExportLaserDxfAttributes : GH_ComponentAttributes
    {
        private RectangleF _buttonBounds;

        public ExportLaserDxfAttributes(ExportLaserDxfComponent owner)
            : base(owner)
        {
        }

        public new ExportLaserDxfComponent Owner => base.Owner as ExportLaserDxfComponent;

        protected override void Layout()
        {
            base.Layout();

            // 30 extra pixels hold the 22 px button, its top 25 px above the bottom edge.
            RectangleF grown = Bounds;
            Bounds = new RectangleF(grown.X, grown.Y, grown.Width, grown.Height + 30);

            float buttonWidth = 60f;
            float buttonHeight = 22f;
            float x = Bounds.X + (Bounds.Width - buttonWidth) / 2f;
            float y = Bounds.Bottom - 25f;

            _buttonBounds = new RectangleF(x, y, buttonWidth, buttonHeight);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                Instances.ActiveCanvas.ScheduleRegen(0);

                Rhino.RhinoApp.InvokeOnUiThread(
                    new Action(() =>
                    {
                        // Writes the cached preparation to the cached path.
                        Owner.TriggerSave();
                        Instances.ActiveCanvas?.ScheduleRegen(0);
                    })
                );

                return GH_ObjectResponse.Handled;
            }

            return base.RespondToMouseDown(sender, e);
        }
    }
}
