/*
 * Holds a detail string and a documentation string, trimmed and with the documentation capped in
 * length, and turns them into FormattedText objects only when Measure or Draw first needs them.
 * SetDocs and a theme change throw those objects away, so the next Measure or Draw rebuilds them
 * with the current text, fonts and colours. Measure and Draw lay out the same stack inside Border
 * plus Inset on every side: the detail, then a Spacing gap only when both texts exist, then the
 * documentation.
 */
using System;
using Ed.Core.Models;
using Eto.Drawing;

namespace Ed.Eto.Popups
{
    // The documentation beside the completion list: the detail in the code font above the documentation in the
    // text font, in the palette's hover colours.
    internal sealed class DocsView : PopupView
    {
        private const float MaxWidth = 460;
        private const float MaxHeight = 320;
        private const float Spacing = 3;

        /// <summary>
        /// Longer documentation is cut to this many characters and given an ellipsis, so 2500
        /// characters become the first 2000 followed by "…".
        /// </summary>
        private const int MaxDocumentationLength = 2000;

        private string m_detail;
        private string m_documentation;
        private FormattedText m_detailText;
        private FormattedText m_documentationText;

        public bool HasContent => !string.IsNullOrEmpty (m_detail) || !string.IsNullOrEmpty (m_documentation);

        public void SetDocs (PopupsDocs docs)
        {
            var detail = docs?.Detail?.Trim ();
            var documentation = docs?.Documentation?.Trim ();
            if (documentation?.Length > MaxDocumentationLength)
                documentation = documentation.Substring (0, MaxDocumentationLength) + "…";
            // The comparison comes after trimming and cutting, so an unchanged item keeps its
            // laid-out texts instead of having them rebuilt.
            if (detail == m_detail && documentation == m_documentation)
                return;
            m_detail = detail;
            m_documentation = documentation;
            DisposeText (ref m_detailText);
            DisposeText (ref m_documentationText);
        }

        /// <summary>
        /// The texts carry the theme's fonts and colours, so they are dropped here and rebuilt on
        /// next use.
        /// </summary>
        protected override void OnThemeChanged ()
        {
            DisposeText (ref m_detailText);
            DisposeText (ref m_documentationText);
        }

        private void EnsureTexts ()
        {
            var theme = Theme;
            // Padding and border on both sides are taken off the window's width.
            var textWidth = MaxWidth - Inset * 2 - Border * 2;
            // With Inset 4 and Border 1 the text may be 450 wide, so the measured window is at
            // most 460, which is MaxWidth.
            if (m_detailText == null && !string.IsNullOrEmpty (m_detail))
                m_detailText = CreateText (m_detail, theme.CodeFont, theme.HoverForeground, textWidth, MaxHeight);
            if (m_documentationText == null && !string.IsNullOrEmpty (m_documentation))
                m_documentationText = CreateText (m_documentation, theme.TextFont, theme.HoverForeground, textWidth, MaxHeight);
        }

        public override SizeF Measure ()
        {
            if (!HasContent)
                return SizeF.Empty;
            EnsureTexts ();
            var detail = m_detailText?.Measure () ?? SizeF.Empty;
            var documentation = m_documentationText?.Measure () ?? SizeF.Empty;
            var gap = m_detailText != null && m_documentationText != null ? Spacing : 0;
            var width = Math.Max (detail.Width, documentation.Width) + Inset * 2 + Border * 2;
            var height = detail.Height + gap + documentation.Height + Inset * 2 + Border * 2;
            // Height is capped at MaxHeight because each text is limited to MaxHeight on its own,
            // and the two together could add up past it.
            return new SizeF ((float)Math.Ceiling (width), (float)Math.Ceiling (Math.Min (height, MaxHeight)));
        }

        protected override void Draw (Graphics g)
        {
            var theme = Theme;
            PaintFrame (g, theme.HoverBackground, theme.HoverBorder);

            EnsureTexts ();
            var x = Border + Inset;
            var y = Border + Inset;
            if (m_detailText != null) {
                g.DrawText (m_detailText, new PointF (x, y));
                y += m_detailText.Measure ().Height + Spacing;
            }
            if (m_documentationText != null)
                g.DrawText (m_documentationText, new PointF (x, y));
        }
    }
}
