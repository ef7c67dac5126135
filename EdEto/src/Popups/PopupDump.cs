/*
 * Keeps the most recent popup layout in static fields and turns it into a plain-text, multi-line
 * report. EdPopups.Layout calls Record after every placement. Snapshots where no popup has
 * positive height are ignored, so Describe reports the last layout that actually showed something.
 * Describe writes a header with the live visibility, the scale, work area, caret and row metrics,
 * then one section each for the list, docs and signature. Every number is formatted with the
 * invariant culture.
 */
using System;
using System.Text;
using Eto.Drawing;
using Ed.Core.Models;

namespace Ed.Eto.Popups
{
    internal static class PopupDump
    {
        /// <summary>
        /// Static, so it is shared by all EdPopups instances; the last caller of Record wins.
        /// </summary>
        private static Snapshot? s_last;
        private static EdPopups? s_owner;

        public sealed class Snapshot
        {
            public Snapshot(PopupsMessage message, PopupsSuggestItem[] items, RectangleF caret, float wordX, RectangleF workArea, float scale, float rowHeight, float lineHeight,
                RectangleF list, RectangleF docs, RectangleF signature, CompletionListView listView)
            {
                // Local time, printed later as HH:mm:ss.fff.
                Time = DateTime.Now;
                Message = message;
                Items = items;
                Caret = caret;
                WordX = wordX;
                WorkArea = workArea;
                Scale = scale;
                RowHeight = rowHeight;
                LineHeight = lineHeight;
                List = list;
                Docs = docs;
                Signature = signature;
                ListView = listView;
            }

            public DateTime Time { get; }
            public PopupsMessage Message { get; }
            public PopupsSuggestItem[] Items { get; }
            public RectangleF Caret { get; }
            public float WordX { get; }
            public RectangleF WorkArea { get; }
            public float Scale { get; }
            public float RowHeight { get; }
            public float LineHeight { get; }
            public RectangleF List { get; }
            public RectangleF Docs { get; }
            public RectangleF Signature { get; }
            public CompletionListView ListView { get; }
        }

        public static void Record(EdPopups owner, Snapshot snapshot)
        {
            // When all three rectangles have no height, the previous snapshot is kept.
            if (snapshot.List.Height <= 0 && snapshot.Docs.Height <= 0 && snapshot.Signature.Height <= 0)
            {
                return;
            }
            s_owner = owner;
            s_last = snapshot;
        }

        public static string Describe()
        {
            var snapshot = s_last;
            if (snapshot == null)
            {
                return "Native popups: none shown in this session.";
            }
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // IsShowing is read at Describe time, so the header can say hidden while the snapshot
            // still describes a shown layout.
            sb.AppendLine(s_owner?.IsShowing == true ? "Native popups: shown" : "Native popups: hidden, last shown:");
            sb.AppendLine(string.Format(culture, "  recorded: {0:HH:mm:ss.fff}", snapshot.Time));
            sb.AppendLine(string.Format(culture, "  scale: {0:0.###} pixels per logical unit", snapshot.Scale));
            sb.AppendLine("  work area: " + Format(snapshot.WorkArea, snapshot.Scale));
            sb.AppendLine(string.Format(culture, "  caret: {0:0.#}, {1:0.#}, height {2:0.#}, word start {3:0.#}", snapshot.Caret.X, snapshot.Caret.Y, snapshot.Caret.Height, snapshot.WordX));
            sb.AppendLine(string.Format(culture, "  row height: {0:0.##}, line height: {1:0.##}", snapshot.RowHeight, snapshot.LineHeight));
            DescribeList(sb, snapshot);
            DescribeDocs(sb, snapshot);
            DescribeSignature(sb, snapshot);
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static void DescribeList(StringBuilder sb, Snapshot snapshot)
        {
            var suggest = snapshot.Message.Suggest;
            if (suggest == null || snapshot.List.Height <= 0)
            {
                sb.AppendLine("  list: none");
                return;
            }
            var first = snapshot.ListView.FirstVisible;
            var rows = snapshot.ListView.VisibleRows;
            sb.AppendLine("  list: " + Format(snapshot.List, snapshot.Scale));
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "    items: {0}, focused: {1}, first visible: {2}, visible rows: {3}",
                snapshot.Items.Length, suggest.Focused, first, rows));
            // With 30 items, first visible 25 and 10 rows, end is 30, so rows 25 to 29 are
            // printed.
            var end = Math.Min(snapshot.Items.Length, first + rows);
            for (var i = first; i < end; i++)
            {
                var item = snapshot.Items[i];
                // Marks the focused row with ">"; every other row gets the same width of spaces.
                var prefix = i == suggest.Focused ? "  > " : "    ";
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "  {0}{1}{2} [{3}]", prefix, item.Label, item.LabelDetail, item.Kind));
            }
        }

        private static void DescribeDocs(StringBuilder sb, Snapshot snapshot)
        {
            var docs = snapshot.Message.Suggest?.Docs;
            if (docs == null || snapshot.Docs.Height <= 0)
            {
                sb.AppendLine("  docs: none");
                return;
            }
            sb.AppendLine("  docs: " + Format(snapshot.Docs, snapshot.Scale));
            sb.AppendLine("    detail: " + OneLine(docs.Detail));
            sb.AppendLine("    documentation: " + OneLine(docs.Documentation));
        }

        private static void DescribeSignature(StringBuilder sb, Snapshot snapshot)
        {
            var signature = snapshot.Message.Signature;
            if (signature == null || snapshot.Signature.Height <= 0)
            {
                sb.AppendLine("  signature: none");
                return;
            }
            var label = signature.Label ?? string.Empty;
            // Clamps both ends into the label: with a label of length 10, ParamStart 12 and
            // ParamEnd 15 give 10 and 10, an empty parameter printed as "-". A negative start
            // becomes 0.
            var start = Math.Max(0, Math.Min(signature.ParamStart, label.Length));
            var end = Math.Max(start, Math.Min(signature.ParamEnd, label.Length));
            sb.AppendLine("  signature: " + Format(snapshot.Signature, snapshot.Scale));
            // ActiveSignature is printed one-based, so index 0 of 3 overloads shows as "1/3".
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "    overload: {0}/{1}", signature.ActiveSignature + 1, signature.SignatureCount));
            sb.AppendLine("    label: " + OneLine(label));
            sb.AppendLine("    active parameter: " + OneLine(label.Substring(start, end - start)));
            sb.AppendLine("    documentation: " + OneLine(signature.Documentation));
            sb.AppendLine("    parameter documentation: " + OneLine(signature.ParamDocumentation));
        }

        private static string Format(RectangleF r, float scale)
        {
            // Pixel position is floored and pixel size is ceiled. At scale 1.5, X 10.4 gives 15
            // and width 100.1 gives 151.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#}, {1:0.#}, {2:0.#} x {3:0.#} (pixels {4}, {5}, {6} x {7})",
                r.X, r.Y, r.Width, r.Height, Math.Floor(r.X * scale), Math.Floor(r.Y * scale), Math.Ceiling(r.Width * scale), Math.Ceiling(r.Height * scale));
        }

        private static string OneLine(string? text)
        {
            // "\r\n" is replaced first, so a Windows line break becomes one space instead of two.
            return string.IsNullOrEmpty(text) ? "-" : text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        }
    }
}
