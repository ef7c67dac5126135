/*
 * Looks up the short letter and fill colour for a completion or symbol kind name, then paints that
 * letter centred in an outlined square at the given position. The colour is toned toward black on
 * themes that are not dark.
 */
using System.Collections.Generic;
using Eto.Drawing;

namespace Ed.Eto.Popups
{
    // LSP symbol kinds as a letter in a box; the colour carries the grouping.
    internal static class PopupIcons
    {
        /// <summary>
        /// The default string comparer makes lookups case-sensitive, so "method" is treated as
        /// unknown. Several kinds share a letter (Field and Function both show "f"), so the fill is
        /// what separates them.
        /// </summary>
        static readonly Dictionary<string, (string Text, int Fill)> s_kinds = new Dictionary<string, (string, int)>
        {
            ["Method"] = ("m", 0xB180D7),
            ["Function"] = ("f", 0xB180D7),
            ["Constructor"] = ("c", 0xB180D7),
            ["Field"] = ("f", 0x75BEFF),
            ["Variable"] = ("v", 0x75BEFF),
            ["Property"] = ("p", 0x75BEFF),
            ["Constant"] = ("c", 0x75BEFF),
            ["Value"] = ("v", 0x75BEFF),
            ["EnumMember"] = ("e", 0x75BEFF),
            ["Class"] = ("C", 0xEE9D28),
            ["Struct"] = ("S", 0xEE9D28),
            ["Enum"] = ("E", 0xEE9D28),
            ["Event"] = ("!", 0xEE9D28),
            ["TypeParameter"] = ("T", 0xEE9D28),
            ["Interface"] = ("I", 0x75BEFF),
            ["Module"] = ("N", 0x9D9D9D),
            ["Keyword"] = ("k", 0x9D9D9D),
            ["Snippet"] = ("s", 0x9D9D9D),
            ["Operator"] = ("o", 0x9D9D9D),
            ["Unit"] = ("u", 0x9D9D9D),
            ["Text"] = ("t", 0x9D9D9D),
        };

        public static void Draw(Graphics g, PopupTheme t, string kind, float x, float y, float size)
        {
            // A null kind, or any name not in the table, gets a dot in the same fill as Module and
            // Keyword, so every call still draws a box.
            if (kind is null || !s_kinds.TryGetValue(kind, out var s))
                s = ("·", 0x9D9D9D);

            var color = Color.FromRgb(s.Fill);

            // Light themes get the colour darkened.
            if (!t.IsDark)
                color = PopupTheme.Blend(color, Colors.Black, 0.75f);

            // The outline spans x to x + size - 1, so it ends inside the size-wide cell rather
            // than one unit past it.
            g.DrawRectangle(color, x, y, size - 1, size - 1);

            var font = t.CodeBoldFont;
            var m = font.MeasureString(s.Text);
            // This centres the letter in the cell. With size 16 and a measured width of 8, the
            // text starts at x + 4, and the vertical offset uses the measured height the same way.
            g.DrawText(font, color, x + (size - m.Width) / 2f, y + (size - m.Height) / 2f, s.Text);
        }
    }
}
