using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Ed.Core.Models;

namespace Ed.Eto.Popups
{
    // A signature-help popup that grows with its content. The signature line
    // wraps after its commas and open parens, the active parameter is
    // highlighted and the documentation follows. The chevron folds the
    // documentation away and back.
    internal sealed class SignatureView : PopupView
    {
        const float MaxWidth = 640f;
        const float MaxDocsHeight = 240f;
        const float Spacing = 3f;

        /// <summary>
        /// One piece of the signature label, placed at an x offset within its wrapped line.
        /// </summary>
        struct Run
        {
            public string Text;
            public bool Active;
            public float X;
            public int Line;
        }

        PopupsSignature m_signature;
        readonly List<Run> m_runs = new List<Run>();
        int m_lines;
        float m_labelWidth;
        string m_overloads = string.Empty;
        float m_overloadsWidth;
        FormattedText m_documentationText;
        FormattedText m_parameterText;
        bool m_showDocs = true;
        float m_availableWidth;
        bool m_chevron;
        float m_chevronX;
        int m_chevronLine;
        /// <summary>
        /// Two flags: m_dirty rebuilds the documentation texts, m_labelDirty only the wrapped
        /// label, so a width change does not redo the docs.
        /// </summary>
        bool m_dirty = true;
        bool m_labelDirty = true;

        // 1, or -1 for the left half of the counter.
        public event Action<int> OverloadClicked;
        public event Action DocsClicked;

        // How wide the label may grow before it wraps.
        public float AvailableWidth { set { if (m_availableWidth != value) { m_availableWidth = value; m_labelDirty = true; } } }

        // Whether the documentation is shown below the signature.
        public bool ShowDocs { set { if (m_showDocs != value) { m_showDocs = value; m_dirty = true; } } }

        public void SetSignature(PopupsSignature signature)
        {
            var previous = m_signature;
            m_signature = signature;

            // Any field that feeds the layout counts; an equal signature set again keeps the
            // current layout and avoids a relayout on every keystroke.
            if (previous is null ||
                previous.Label != signature.Label ||
                previous.ParamStart != signature.ParamStart ||
                previous.ParamEnd != signature.ParamEnd ||
                previous.Documentation != signature.Documentation ||
                previous.ParamDocumentation != signature.ParamDocumentation ||
                previous.ActiveSignature != signature.ActiveSignature ||
                previous.SignatureCount != signature.SignatureCount)
            {
                m_dirty = true;
            }
        }

        protected override void OnThemeChanged()
        {
            // Fonts and colours come from the theme, so both the label and the documentation must
            // be rebuilt.
            m_dirty = m_labelDirty = true;
        }

        // Lays out only after a change, so Measure and Draw can both ask
        // without laying out twice.
        void EnsureLayout()
        {
            if (m_signature is null || !(m_dirty || m_labelDirty))
                return;

            var t = Theme;
            var s = m_signature;

            // The label is laid out whenever either flag is set, because a docs change can also
            // change whether the chevron is shown.
            LayoutLabel(t, s);
            m_labelDirty = false;

            if (!m_dirty)
                return;

            m_dirty = false;

            var docWidth = MaxWidth - 2 * PopupTheme.Padding;
            // The old texts are disposed before being replaced, so rebuilding many times does not
            // leak them.
            PopupView.DisposeText(ref m_documentationText);
            PopupView.DisposeText(ref m_parameterText);

            var documentation = m_showDocs ? s.Documentation?.Trim() : null;
            var parameter = m_showDocs ? s.ParamDocumentation?.Trim() : null;

            m_documentationText = string.IsNullOrEmpty(documentation) ? null
                : PopupView.CreateText(documentation, t.TextFont, t.HoverForeground, docWidth, MaxDocsHeight);
            // Parameter docs identical to the main documentation are dropped so the same text is
            // not shown twice.
            m_parameterText = string.IsNullOrEmpty(parameter) || parameter == documentation ? null
                : PopupView.CreateText(parameter, t.TextFont, t.DescriptionForeground, docWidth, MaxDocsHeight);
        }

        void LayoutLabel(PopupTheme t, PopupsSignature s)
        {
            // `‹ 2/3 ›` shows the overload count; its halves are clickable.
            m_overloads = s.SignatureCount > 1 ? $"‹ {s.ActiveSignature + 1}/{s.SignatureCount} › " : string.Empty;
            m_overloadsWidth = m_overloads.Length > 0 ? t.CodeFont.MeasureString(m_overloads).Width : 0;

            var label = s.Label ?? string.Empty;
            // The parameter span is clamped into the label, and `to` is never below `from`, so
            // out-of-range or reversed offsets cannot make Substring throw.
            var from = Math.Max(0, Math.Min(s.ParamStart, label.Length));
            var to = Math.Max(from, Math.Min(s.ParamEnd, label.Length));

            // Segment boundaries at the start, the end, the span of the
            // parameter being filled (so it can be bolded whole and highlighted
            // without its neighbours), and everywhere inside that a line could
            // break: a comma or an open paren, plus one char so a break can
            // leave it behind.
            var cuts = new SortedSet<int> { 0, from, to, label.Length };

            for (var i = 0; i < label.Length; ++i)
            {
                if (label[i] == ',' || label[i] == '(')
                    cuts.Add(i + 1);
            }

            m_runs.Clear();

            // Wrapping uses the smaller of MaxWidth and the available width (MaxWidth while no
            // available width is set), less padding and the overload counter that sits to its left.
            var wrapAt = (m_availableWidth > 0 ? Math.Min(MaxWidth, m_availableWidth) : MaxWidth) - 2 * PopupTheme.Padding - m_overloadsWidth;
            var indent = 2f * t.CharWidth;
            var x = 0f;
            var line = 0;
            m_labelWidth = 0f;

            int start = -1;
            foreach (var cut in cuts)
            {
                if (start < 0)
                {
                    start = cut;
                    continue;
                }

                // Duplicate cuts collapse in the set, but a zero-length piece is still skipped
                // here.
                if (cut <= start)
                    continue;

                var text = label.Substring(start, cut - start);
                // An empty parameter span (from == to) bolds nothing.
                var active = start >= from && cut <= to && to > from;
                var font = active ? t.CodeBoldFont : t.CodeFont;
                var width = font.MeasureString(text).Width;

                // A piece never wraps when it already starts a line, so one piece wider than
                // wrapAt stays on its line and overflows rather than looping.
                if (x > indent && x + width > wrapAt)
                {
                    // Continuation lines are indented two columns.
                    ++line;
                    x = indent;
                    // Leading spaces after a comma are dropped on the new line so the two-column
                    // indent lines up.
                    text = text.TrimStart();
                    width = font.MeasureString(text).Width;
                }

                m_runs.Add(new Run { Text = text, Active = active, X = x, Line = line });
                x += width;
                m_labelWidth = Math.Max(m_labelWidth, x);
                start = cut;
            }

            m_lines = line + 1;

            // Room to the right for a fold chevron when there is documentation
            // to fold.
            m_chevron = HasDocs(s);

            if (m_chevron)
            {
                // The chevron sits one character after the end of the last line and reserves a
                // further character of width.
                m_chevronX = x + t.CharWidth;
                m_chevronLine = line;
                m_labelWidth = Math.Max(m_labelWidth, m_chevronX + t.CharWidth);
            }
        }

        float LabelHeight => m_lines * Theme.LineHeight;

        public override SizeF Measure()
        {
            if (m_signature is null)
                return SizeF.Empty;

            EnsureLayout();

            // The overload counter takes only the first line's left edge, yet its width is added
            // across all lines.
            var width = m_overloadsWidth + m_labelWidth;
            var height = LabelHeight;

            foreach (var text in new[] { m_documentationText, m_parameterText })
            {
                if (text is null)
                    continue;

                var size = text.Measure();
                width = Math.Max(width, size.Width);
                height += Spacing + size.Height;
            }

            width += 2 * PopupTheme.Padding;
            height += 2 * PopupTheme.Padding;

            // Rounded up so fractional text widths are not clipped by an integer-sized window.
            return new SizeF(
                (float)Math.Ceiling(width),
                (float)Math.Ceiling(height));
        }

        protected override void Draw(Graphics g)
        {
            var t = Theme;
            PaintFrame(g, t.HoverBackground, t.HoverBorder);

            if (m_signature is null)
                return;

            EnsureLayout();

            var left = PopupTheme.Padding;
            var top = (float)PopupTheme.Padding;
            var lh = t.LineHeight;

            if (m_overloads.Length > 0)
                g.DrawText(t.CodeFont, t.DescriptionForeground, left, top, m_overloads);

            var x0 = left + m_overloadsWidth;

            foreach (var run in m_runs)
            {
                var font = run.Active ? t.CodeBoldFont : t.CodeFont;
                var color = run.Active ? t.Highlight : t.HoverForeground;

                g.DrawText(font, color, x0 + run.X, top + run.Line * lh, run.Text);
            }

            if (m_chevron)
            {
                // Points down while the documentation is folded away.
                var y = top + (m_chevronLine + 0.5f) * lh;
                DrawChevron(g, t.DescriptionForeground, x0 + m_chevronX, y, t.CharWidth, !m_showDocs);
            }

            var ty = top + LabelHeight;

            foreach (var text in new[] { m_documentationText, m_parameterText })
            {
                if (text is null)
                    continue;

                ty += Spacing;
                g.DrawText(text, new PointF(left, ty));
                ty += text.Measure().Height;
            }
        }

        // Two strokes pointing down, or up when `down` is false.
        static void DrawChevron(Graphics g, Color color, float x, float y, float width, bool down)
        {
            // Example: a width of 8 gives h = 2, so the strokes span 4 pixels high around y.
            var h = width / 4;
            var arm = down ? y + h : y - h;
            var tip = down ? y - h : y + h;

            using (var pen = new Pen(color, 1.5f) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round })
            {
                g.DrawLine(pen, new PointF(x, tip), new PointF(x + width / 2, arm));
                g.DrawLine(pen, new PointF(x + width / 2, arm), new PointF(x + width, tip));
            }
        }

        static bool HasDocs(PopupsSignature s)
        {
            return !string.IsNullOrWhiteSpace(s.Documentation) || !string.IsNullOrWhiteSpace(s.ParamDocumentation);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Buttons != MouseButtons.Primary || m_signature is null)
                return;

            var x = e.Location.X - PopupTheme.Padding;

            // The counter is clickable only on the first line; its left half goes back, its right
            // half forward.
            if (m_overloadsWidth > 0 && x >= 0 && x <= m_overloadsWidth
                    && e.Location.Y <= PopupTheme.Padding + Theme.LineHeight)
            {
                OverloadClicked?.Invoke(x < m_overloadsWidth / 2f ? -1 : 1);
                e.Handled = true;
                return;
            }

            // The whole popup is the target, not just the chevron.
            if (HasDocs(m_signature))
            {
                DocsClicked?.Invoke();
                e.Handled = true;
            }
        }
    }
}
