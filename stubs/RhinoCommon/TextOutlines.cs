// Part of a stand-in for RhinoCommon (Rhino 3D SDK), written for the callers in this project: text outlines from the
// font's glyph outlines (System.Drawing's GraphicsPath), flattened into closed polylines.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>
        /// Outlines of the text in the font (a family that is not installed falls back to the generic sans serif),
        /// with the em size equal to height, baseline on the plane's X axis starting at its origin. Style: 1 bold,
        /// 2 italic, 3 both. A small-caps scale between 0 and 100 (percent) draws lower-case letters as capitals of
        /// that size. Each glyph contour becomes a closed polyline, flattened to within the tolerance.
        /// </summary>
        public static Curve[] CreateTextOutlines(string text, string font, double textHeight, int textStyle, bool closeLoops,
            Plane plane, double smallCapsScale, double tolerance)
        {
            if (string.IsNullOrEmpty(text) || !(textHeight > 0) || !plane.IsValid) return new Curve[0];
            FontFamily family;
            try { family = new FontFamily(string.IsNullOrWhiteSpace(font) ? "Sans" : font); }
            catch (ArgumentException) { family = FontFamily.GenericSansSerif; }
            var style = FontStyle.Regular;
            if ((textStyle & 1) != 0) style |= FontStyle.Bold;
            if ((textStyle & 2) != 0) style |= FontStyle.Italic;
            if (!family.IsStyleAvailable(style)) style = FontStyle.Regular;

            // GraphicsPath works in float; draw at a fixed em of 100 and scale to the height afterwards.
            const float em = 100f;
            double scale = textHeight / em;
            float ascent = em * family.GetCellAscent(style) / family.GetEmHeight(style);
            bool smallCaps = smallCapsScale > 0 && smallCapsScale < 100;
            var result = new List<Curve>();
            using (var path = new GraphicsPath())
            using (var format = new StringFormat(StringFormat.GenericTypographic))
            {
                float x = 0;
                foreach (char ch in text)
                {
                    bool small = smallCaps && char.IsLower(ch);
                    float size = small ? (float)(em * smallCapsScale / 100.0) : em;
                    string s = small ? char.ToUpperInvariant(ch).ToString() : ch.ToString();
                    float charAscent = size * family.GetCellAscent(style) / family.GetEmHeight(style);
                    path.AddString(s, family, (int)style, size, new PointF(x, ascent - charAscent), format);
                    using (var f = new Font(family, size, style, GraphicsUnit.Pixel))
                    using (var bmp = new Bitmap(1, 1))
                    using (var g = Graphics.FromImage(bmp))
                        x += g.MeasureString(s, f, PointF.Empty, format).Width;
                }
                if (path.PointCount == 0) return new Curve[0];
                path.Flatten(new Matrix(), (float)Math.Max(0.01, Math.Min(1.0, tolerance / scale)));
                PointF[] pts = path.PathPoints;
                byte[] types = path.PathTypes;
                var loop = new List<Point3d>();
                for (int i = 0; i < pts.Length; i++)
                {
                    if ((types[i] & 0x07) == 0 && loop.Count > 0) { Add(result, loop); loop = new List<Point3d>(); }
                    loop.Add(plane.PointAt(pts[i].X * scale, (ascent - pts[i].Y) * scale));
                    if ((types[i] & 0x80) != 0) { Add(result, loop); loop = new List<Point3d>(); }
                }
                Add(result, loop);
            }
            return result.ToArray();
        }

        private static void Add(List<Curve> result, List<Point3d> loop)
        {
            var pts = new List<Point3d>();
            foreach (var p in loop) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > 1e-9) pts.Add(p);
            if (pts.Count < 3) return;
            if (pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(pts[0]); else pts[pts.Count - 1] = pts[0];
            result.Add(new PolylineCurve(pts));
        }
    }
}
