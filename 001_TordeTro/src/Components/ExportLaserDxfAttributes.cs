using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace TordeTro.Components
{
    /// <summary>
    /// The Save button under Export Laser DXF, laid out and answered as the Save button of Export
    /// GCode: it shows "Saved" after a successful write and a click writes the cached DXF.
    /// </summary>
    public class ExportLaserDxfAttributes : GH_ComponentAttributes
    {
        private RectangleF _buttonBounds;
        private bool _wasClicked = false;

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

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);

            if (channel == GH_CanvasChannel.Objects)
            {
                string text = "Save";
                Color fill = Color.FromArgb(255, 255, 192, 203);
                Color border = Color.FromArgb(255, 255, 105, 180);

                if (Owner.SavedRecently)
                {
                    fill = Color.FromArgb(200, 200, 255, 200);
                    border = Color.DarkGreen;
                    text = "Saved";
                }

                if (_wasClicked)
                {
                    fill = Color.FromArgb(255, 255, 160, 180);
                    border = Color.HotPink;
                }

                using (Brush fillBrush = new SolidBrush(fill))
                using (Pen borderPen = new Pen(border, 1.5f))
                using (StringFormat format = new StringFormat()
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                })
                using (GraphicsPath path = RoundedRect(_buttonBounds, 6f))
                {
                    graphics.FillPath(fillBrush, path);
                    graphics.DrawPath(borderPen, path);
                    graphics.DrawString(text, GH_FontServer.Standard, Brushes.Black, _buttonBounds, format);
                }
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (_buttonBounds.Contains(e.CanvasLocation))
            {
                _wasClicked = true;
                Instances.ActiveCanvas.ScheduleRegen(0);

                Rhino.RhinoApp.InvokeOnUiThread(
                    new Action(() =>
                    {
                        // Writes the cached preparation to the cached path.
                        Owner.TriggerSave();

                        _wasClicked = false;
                        Instances.ActiveCanvas?.ScheduleRegen(0);
                    })
                );

                return GH_ObjectResponse.Handled;
            }

            return base.RespondToMouseDown(sender, e);
        }

        private static GraphicsPath RoundedRect(RectangleF bounds, float radius)
        {
            float diameter = radius * 2f;
            SizeF size = new SizeF(diameter, diameter);
            RectangleF arc = new RectangleF(bounds.Location, size);

            GraphicsPath path = new GraphicsPath();

            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }
    }
}
