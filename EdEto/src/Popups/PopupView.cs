using System.Diagnostics;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto.Popups
{
    // The painted part of a popup window. Everything is painted by the view itself on a Drawable.
    internal abstract class PopupView : Drawable
    {
        /// <summary>
        /// One pixel; rows and text start inside it.
        /// </summary>
        protected const float Border = 1;
        protected const float Inset = 4;

        private PopupTheme m_theme;

        protected PopupView ()
        {
            // Clicking must not take the key window away from the editor, so these windows take no focus at all
            // rather than taking it and immediately handing it back.
            CanFocus = false;
        }

        public PopupTheme Theme
        {
            // Measure and Draw need a theme; reading it before one is set throws.
            get => m_theme ?? throw new System.InvalidOperationException ("popup theme is not set");
            set
            {
                // Only a different theme object invalidates cached text; setting the same one
                // again does nothing.
                if (m_theme != value) {
                    m_theme = value;
                    OnThemeChanged ();
                }
            }
        }

        // How big the view wants to be, in device-independent points. Measured up front, because the popups have to
        // be placed against the caret before any window moves.
        public abstract SizeF Measure ();

        protected sealed override void OnPaint (PaintEventArgs e)
        {
            // Stopwatch rather than DateTime.UtcNow between two readings of the wall clock, which is too coarse to
            // separate one frame's paint from the next.
            var stopwatch = Stopwatch.StartNew ();
            base.OnPaint (e);
            Draw (e.Graphics);
            PopupStatistics.AddPaint (stopwatch.Elapsed.TotalMilliseconds);
        }

        protected abstract void Draw (Graphics g);
        protected virtual void OnThemeChanged () { }

        protected void PaintFrame (Graphics g, Color background, Color border)
        {
            g.FillRectangle (background, 0, 0, Width, Height);
            // Width - 1 and Height - 1 keep the one-pixel outline inside the view's right and
            // bottom edges.
            g.DrawRectangle (border, 0, 0, Width - 1, Height - 1);
        }

        // FormattedText owns its brush, so the brush has to be released with the text or every repaint leaks one.
        protected static void DisposeText (ref FormattedText text)
        {
            if (text == null)
                return;
            text.ForegroundBrush?.Dispose ();
            text.Dispose ();
            text = null;
        }

        protected static FormattedText CreateText (string text, Font font, Color color, float maxWidth, float maxHeight)
            => new FormattedText
            {
                Text = text,
                Font = font,
                ForegroundBrush = new SolidBrush (color),
                Wrap = FormattedTextWrapMode.Word,
                Trimming = FormattedTextTrimming.WordEllipsis,
                MaximumSize = new SizeF (maxWidth, maxHeight)
            };
    }
}
