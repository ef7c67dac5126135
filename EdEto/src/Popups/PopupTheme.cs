/*
 * Turns a palette of named CSS colour strings, a font family list and a font size into Eto
 * colours, fonts and row metrics. A colour falls back when its name is missing, cannot be parsed
 * or is fully transparent. Many fallbacks derive from colours set just before them, so the order
 * of the assignments in the constructor matters. The code font's size is converted from CSS pixels
 * to points except on macOS, and line height, row height and average character width are all taken
 * from it. Dispose releases only the two code fonts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ed.Core.Models;
using Eto;
using Eto.Drawing;

namespace Ed.Eto.Popups
{
    // The editor palette's popup colours and fonts, in the terms Eto knows them. The popups draw from one of these,
    // so everything turns together when the palette or its font size does.
    internal sealed class PopupTheme : IDisposable
    {
        public Font CodeFont { get; }
        public Font CodeBoldFont { get; }
        public Font TextFont { get; }
        public float LineHeight { get; }
        public float RowHeight { get; }
        public float CharWidth { get; }

        public Color Background { get; }
        public Color Border { get; }
        public Color Foreground { get; }
        public Color SelectedBackground { get; }
        public Color SelectedForeground { get; }
        public Color Highlight { get; }
        public Color FocusHighlight { get; }
        public Color HoverBackground { get; }
        public Color HoverForeground { get; }
        public Color HoverBorder { get; }
        public Color DescriptionForeground { get; }
        public bool IsDark { get; }
        /// <summary>
        /// Space between a popup's edge and its text: PopupView's border plus inset.
        /// </summary>
        public const int Padding = 5;

        public PopupTheme (PopupsTheme theme)
        {
            // A null theme gives an empty palette, so every colour takes its fallback.
            var colors = theme?.Colors ?? new Dictionary<string, string> ();
            Background = GetColor (colors, "editorSuggestWidget-background", SystemColors.ControlBackground);
            Foreground = GetColor (colors, "editorSuggestWidget-foreground", SystemColors.ControlText);
            // This is the background's weighted brightness on Eto's 0 to 1 channel scale; below
            // one half counts as dark, which chooses the default highlight.
            IsDark = Background.R * 0.299f + Background.G * 0.587f + Background.B * 0.114f < 0.5f;
            // Without a palette border, the border is a quarter of the foreground mixed into the
            // background.
            Border = GetColor (colors, "editorSuggestWidget-border", Blend (Foreground, Background, 0.25f));
            SelectedBackground = GetColor (colors, "editorSuggestWidget-selectedBackground", SystemColors.Highlight);
            SelectedForeground = GetColor (colors, "editorSuggestWidget-selectedForeground", Foreground);
            Highlight = GetColor (colors, "editorSuggestWidget-highlightForeground", IsDark ? Color.FromRgb (0x2AAAFF) : Color.FromRgb (0x0066BF));
            FocusHighlight = GetColor (colors, "editorSuggestWidget-focusHighlightForeground", Highlight);

            HoverBackground = GetColor (colors, "editorHoverWidget-background", Background);
            HoverForeground = GetColor (colors, "editorHoverWidget-foreground", Foreground);
            HoverBorder = GetColor (colors, "editorHoverWidget-border", Border);
            DescriptionForeground = GetColor (colors, "descriptionForeground", Blend (HoverForeground, HoverBackground, 0.7f));

            // The palette's size is in CSS pixels; an Eto window's size is in device-independent points.
            var cssPixels = theme == null || theme.FontSize <= 0 ? 13f : (float)theme.FontSize;
            // Off macOS, the default 13 pixels become 9.75 points.
            var pointSize = global::Eto.Platform.Instance.IsMac ? cssPixels : cssPixels * 72f / 96f;
            CodeFont = CreateCodeFont (theme?.FontFamily, pointSize, FontStyle.None);
            CodeBoldFont = CreateCodeFont (theme?.FontFamily, pointSize, FontStyle.Bold);
            TextFont = SystemFonts.Default ();

            // Off macOS the font's line height is scaled by 96/72, undoing the size conversion
            // above; a row adds 3 to the rounded-up line height, so 15.2 gives 16 + 3 = 19.
            LineHeight = global::Eto.Platform.Instance.IsMac ? CodeFont.LineHeight : CodeFont.LineHeight * 96f / 72f;
            RowHeight = (float)Math.Ceiling (LineHeight) + 3;

            const string sample = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            // The completion list multiplies this average width of the 52 letters by a label's
            // character count to size its window.
            CharWidth = CodeFont.MeasureString (sample).Width / sample.Length;
        }

        public void Dispose ()
        {
            CodeFont.Dispose ();
            CodeBoldFont.Dispose ();
        }

        /// <summary>
        /// amount is the share taken from a and the rest comes from b, with alpha always 1;
        /// blending a red channel of 1 into 0 at 0.25 gives 0.25.
        /// </summary>
        public static Color Blend (Color a, Color b, float amount)
            => new Color (a.R * amount + b.R * (1 - amount), a.G * amount + b.G * (1 - amount), a.B * amount + b.B * (1 - amount), 1);

        private static Color GetColor (Dictionary<string, string> colors, string name, Color fallback)
        {
            // A colour that parses with zero alpha counts as absent, so a fully transparent
            // palette entry falls back rather than being used.
            if (colors.TryGetValue (name, out var value) && TryParseCssColor (value, out var color) && color.A > 0)
                return color;
            return fallback;
        }

        private static bool TryParseCssColor (string value, out Color color)
        {
            value = value.Trim ();
            // The rgb() and rgba() notations are read here: channels on a 255 scale, alpha as a fraction.
            // Everything else is passed on to Eto.
            if (value.StartsWith ("rgb", StringComparison.OrdinalIgnoreCase)) {
                var open = value.IndexOf ('(');
                var close = value.IndexOf (')');
                // At least one character must come before the opening parenthesis and the closing
                // one must follow it; "rgb(255, 128, 0)" yields 1, about 0.5 and 0, with alpha 1.
                if (open > 0 && close > open) {
                    var parts = value.Substring (open + 1, close - open - 1).Split (',');
                    if (parts.Length >= 3 &&
                        float.TryParse (parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) &&
                        float.TryParse (parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g) &&
                        float.TryParse (parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)) {
                        var alpha = 1f;
                        // If the fourth part does not parse, TryParse leaves alpha at 0, and
                        // GetColor then falls back.
                        if (parts.Length >= 4)
                            float.TryParse (parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out alpha);
                        color = new Color (r / 255, g / 255, b / 255, alpha);
                        return true;
                    }
                }
                color = default;
                return false;
            }
            return Color.TryParse (value, out color);
        }

        /// <summary>
        /// The installed family names are read once, on the first call that has a family list, and
        /// are matched without regard to case.
        /// </summary>
        private static HashSet<string> s_families;


        private static Font CreateCodeFont (string cssFamilies, float size, FontStyle style)
        {
            if (!string.IsNullOrWhiteSpace (cssFamilies)) {
                if (s_families == null)
                    s_families = new HashSet<string> (global::Eto.Drawing.Fonts.AvailableFontFamilies.Select (f => f.Name), StringComparer.OrdinalIgnoreCase);
                // The first listed family that is installed wins once quotes and spaces are
                // stripped; when none matches, Eto's monospace font of the same size and style is
                // used.
                foreach (var family in cssFamilies.Split (',')) {
                    var name = family.Trim ().Trim ('"', '\'');
                    if (name.Length > 0 && s_families.Contains (name))
                        return new Font (name, size, style);
                }
            }
            return global::Eto.Drawing.Fonts.Monospace (size, style);
        }
    }
}
