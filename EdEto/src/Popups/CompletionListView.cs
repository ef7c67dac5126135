using System;
using System.Collections.Generic;
using Ed.Core.Models;
using Eto.Drawing;
using Eto.Forms;

namespace Ed.Eto.Popups
{
    // The completion list. Every item is the same height, so scrolling, hovering and keyboard selection are
    // arithmetic over one fixed row height; there are never gaps and never a ragged last row.
    internal sealed class CompletionListView : PopupView
    {
        /// <summary>
        /// Also the number of rows Measure asks for; SetVisibleRows can lower what is shown.
        /// </summary>
        public const int MaxRows = 9;

        private const float MinWidth = 120;
        private const float MaxWidth = 480;
        // The widest label is found among the first items, not all of them. A long library can have tens of
        // thousands of candidates; measuring them all runs on every query change. 500 is enough to size a window
        // whose width then stays put while the list is refined.
        private const int MeasuredItems = 500;

        private PopupsSuggestItem[] m_items = Array.Empty<PopupsSuggestItem> ();
        private int m_listVersion = -1;
        private int m_first;
        private int m_focused = -1;
        private int m_rows = MaxRows;

        public event Action<int> ItemClicked;

        public int Count => m_items.Length;
        public int FirstVisible => m_first;
        /// <summary>
        /// Zero when the list is empty or scrolled past the end.
        /// </summary>
        public int VisibleRows => Math.Max (0, Math.Min (m_rows, m_items.Length - m_first));
        /// <summary>
        /// Left margin of 5, the icon, then 4 before the label.
        /// </summary>
        public float TextInset => 5 + IconSize + 4;
        private float IconSize => Theme.RowHeight - 4;

        // The items are only replaced, and the list scrolled back to the top, when the version counter moves; the
        // same version keeps the current list and its scroll position.
        public void SetItems (PopupsSuggestItem[] items, int listVersion)
        {
            if (listVersion == m_listVersion)
                return;
            m_items = items;
            m_listVersion = listVersion;
            m_first = 0;
        }

        public void SetFocused (int index)
        {
            m_focused = index;
            EnsureFocusedVisible ();
        }

        public void SetVisibleRows (int rows)
        {
            m_rows = Math.Max (1, rows);
            EnsureFocusedVisible ();
        }

        public override SizeF Measure ()
        {
            var longest = 0;
            var measured = Math.Min (m_items.Length, MeasuredItems);
            for (var i = 0; i < measured; i++) {
                var item = m_items[i];
                var length = (item.Label?.Length ?? 0) + (item.LabelDetail?.Length ?? 0);
                if (length > longest)
                    longest = length;
            }

            // A character count times the average width, so proportional fonts only get an
            // estimate.
            var width = TextInset + longest * Theme.CharWidth + Inset + Border;
            // Example: 30 characters at 7.8 wide give 9+... about 260 before clamping between 120
            // and 480.
            width = Math.Max (MinWidth, Math.Min (MaxWidth, (float)Math.Ceiling (width)));
            var rows = Math.Min (m_items.Length, MaxRows);
            return new SizeF (width, rows * Theme.RowHeight + Border * 2);
        }

        private void EnsureFocusedVisible ()
        {
            if (m_focused >= 0) {
                if (m_focused < m_first)
                    m_first = m_focused;
                else if (m_focused >= m_first + m_rows)
                    m_first = m_focused - m_rows + 1;
            }
            // Keeps a full page where possible: with 20 items and 9 rows the top row is never past
            // 11.
            m_first = Math.Max (0, Math.Min (m_first, m_items.Length - m_rows));
        }

        protected override void Draw (Graphics g)
        {
            var theme = Theme;
            PaintFrame (g, theme.Background, theme.Border);

            var rowHeight = theme.RowHeight;
            var iconSize = IconSize;
            // The text line is centred vertically in its row.
            var textOffset = (rowHeight - theme.LineHeight) / 2;

            for (var row = 0; row < m_rows; row++) {
                var index = m_first + row;
                if (index >= m_items.Length)
                    break;
                var item = m_items[index];
                var y = Border + row * rowHeight;
                var selected = index == m_focused;

                if (selected)
                    g.FillRectangle (theme.SelectedBackground, Border, y, Width - Border * 2, rowHeight);

                PopupIcons.Draw (g, theme, item.Kind, 5, y + (rowHeight - iconSize) / 2, iconSize);

                var foreground = selected ? theme.SelectedForeground : theme.Foreground;
                var highlight = selected ? theme.FocusHighlight : theme.Highlight;
                var labelEnd = DrawLabel (g, theme, item, TextInset, y + textOffset, foreground, highlight);

                if (!string.IsNullOrEmpty (item.LabelDetail))
                    g.DrawText (theme.CodeFont, theme.DescriptionForeground, labelEnd, y + textOffset, item.LabelDetail);
            }
        }

        private static float DrawLabel (Graphics g, PopupTheme t, PopupsSuggestItem item, float x, float y, Color foreground, Color highlight)
        {
            var label = item.Label ?? string.Empty;
            var matches = item.Matches;
            if (matches == null || matches.Length == 0) {
                g.DrawText (t.CodeFont, foreground, x, y, label);
                return x + t.CodeFont.MeasureString (label).Width;
            }

            var sorted = new List<int[]> (matches);
            // The matches are drawn left to right, so they are ordered by start; overlaps are cut
            // to start at the previous match's end.
            sorted.Sort ((a, b) => a[0].CompareTo (b[0]));
            var cursor = 0;
            foreach (var match in sorted) {
                if (match.Length < 2)
                    continue;
                // Offsets are clamped to the label, so ranges past its end draw nothing instead of
                // throwing.
                var start = Math.Max (cursor, Math.Min (match[0], label.Length));
                var end = Math.Max (start, Math.Min (match[1], label.Length));
                x = DrawSegment (g, t.CodeFont, foreground, x, y, label.Substring (cursor, start - cursor));
                x = DrawSegment (g, t.CodeBoldFont, highlight, x, y, label.Substring (start, end - start));
                cursor = end;
            }
            return DrawSegment (g, t.CodeFont, foreground, x, y, label.Substring (cursor));
        }

        private static float DrawSegment (Graphics g, Font font, Color color, float x, float y, string text)
        {
            if (text.Length == 0)
                return x;
            g.DrawText (font, color, x, y, text);
            return x + font.MeasureString (text).Width;
        }

        protected override void OnMouseDown (MouseEventArgs e)
        {
            base.OnMouseDown (e);
            if (e.Buttons != MouseButtons.Primary)
                return;
            // Row under the pointer, counted from inside the top border and offset by the scroll
            // position.
            var row = m_first + (int)Math.Floor ((e.Location.Y - Border) / Theme.RowHeight);
            if (row >= 0 && row < m_items.Length)
                ItemClicked?.Invoke (row);
            // Handled for every button, so clicks never reach anything behind the popup.
            e.Handled = true;
        }

        // Scrolling moves the list's top row, not the focus: the keyboard decides which item is accepted.
        protected override void OnMouseWheel (MouseEventArgs e)
        {
            base.OnMouseWheel (e);
            // Each wheel notch moves three rows; a positive delta scrolls towards the top.
            var lines = (int)Math.Round (e.Delta.Height * 3);
            var first = Math.Max (0, Math.Min (m_first - lines, m_items.Length - m_rows));
            if (first != m_first) {
                m_first = first;
                Invalidate ();
            }
            e.Handled = true;
        }
    }
}
