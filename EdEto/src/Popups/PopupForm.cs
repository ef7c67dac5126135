/*
 * A borderless floating window that cannot take focus and hosts one PopupView under the "ed-popup"
 * style. Place attaches it to an owner, snaps the rectangle to integer bounds, repaints the view
 * and shows it; Conceal hides it. Both set Owner, Bounds and Visible only when the value actually
 * differs.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto.Popups
{
    internal sealed class PopupForm : FloatingForm
    {
        public const string StyleName = "ed-popup";

        public PopupView View { get; }

        public PopupForm(PopupView view)
        {
            View = view;
            WindowStyle = WindowStyle.None;
            Resizable = false;
            Maximizable = false;
            Minimizable = false;
            ShowInTaskbar = false;
            // Showing the popup does not activate it or take focus, so typing stays in the owner
            // window.
            ShowActivated = false;
            CanFocus = false;
            Style = StyleName;
            Padding = Padding.Empty;
            Content = view;
        }

        public void Place(Window owner, RectangleF rect)
        {
            if (Owner != owner)
            {
                Owner = owner;
            }
            // Position uses Math.Round, which rounds halves to even, so 10.5 gives 10 and 11.5
            // gives 12. Size uses Math.Ceiling, so a width of 99.1 gives 100.
            var bounds = new Rectangle((int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Ceiling(rect.Width), (int)Math.Ceiling(rect.Height));
            if (Bounds != bounds)
            {
                Bounds = bounds;
            }
            // Repaints even when the bounds are unchanged, because the view's content may have
            // changed.
            View.Invalidate();
            if (!Visible)
            {
                Visible = true;
            }
        }

        public void Conceal()
        {
            if (Visible)
            {
                Visible = false;
            }
        }
    }
}
