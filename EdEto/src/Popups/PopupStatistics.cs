/*
 * Collects latency figures in milliseconds into four static samples, each keeping only its most
 * recent values. Summary turns each sample into one line of count, average, median, 95th
 * percentile and maximum. The first layout figure is held on its own and reported last.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ed.Eto.Popups
{
    // Where the time goes between a keystroke and updated popups: from the keystroke into the editor's update, from
    // the editor onto the host's message queue, in the host layout code, and in painting one popup.
    internal static class PopupStatistics
    {
        /// <summary>
        /// Now is measured in milliseconds since this UTC epoch, so subtracting two readings gives
        /// an elapsed time in milliseconds.
        /// </summary>
        private static readonly DateTime s_epoch = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each sample keeps at most this many values; once a new value pushes the count past it,
        /// the oldest is dropped.
        /// </summary>
        private const int Capacity = 4000;

        private static readonly Sample s_keyToUpdate = new Sample ("keystroke to popup update");
        private static readonly Sample s_bridge = new Sample ("editor to host message");
        private static readonly Sample s_layout = new Sample ("measure and place");
        private static readonly Sample s_paint = new Sample ("paint one popup");
        /// <summary>
        /// A negative value marks that no first layout has been recorded yet; Reset leaves this
        /// figure as it is.
        /// </summary>
        private static double s_firstLayout = -1;

        public static double Now => (DateTime.UtcNow - s_epoch).TotalMilliseconds;
        public static void AddKeyToUpdate (double ms) => s_keyToUpdate.Add (ms);
        public static void AddBridge (double ms) => s_bridge.Add (ms);
        public static void AddPaint (double ms) => s_paint.Add (ms);

        // The layout that creates the windows is kept apart: it cannot be measured like the steady state.
        public static void AddLayout (double ms)
        {
            if (s_firstLayout < 0) {
                s_firstLayout = ms;
                return;
            }
            s_layout.Add (ms);
        }

        public static void Reset ()
        {
            s_keyToUpdate.Clear ();
            s_bridge.Clear ();
            s_layout.Clear ();
            s_paint.Clear ();
        }

        public static string Summary ()
        {
            var text = new StringBuilder ();
            text.AppendLine ("Native popups latency in ms (count, average, median, 95th percentile, max):");
            // The lines follow a fixed order: keystroke, bridge, layout, paint.
            foreach (var sample in new[] { s_keyToUpdate, s_bridge, s_layout, s_paint }) {
                text.AppendLine ("  " + sample.Format ());
            }
            text.Append (s_firstLayout < 0
                ? "  first popup (creates windows): -"
                : string.Format (CultureInfo.InvariantCulture, "  first popup (creates windows): {0:0.0}", s_firstLayout));
            return text.ToString ();
        }

        private sealed class Sample
        {
            private readonly string m_name;
            private readonly System.Collections.Generic.Queue<double> m_values = new System.Collections.Generic.Queue<double> ();

            public Sample (string name) => m_name = name;

            public void Add (double ms)
            {
                // Negative and NaN readings are dropped so they never skew the figures.
                if (ms < 0 || double.IsNaN (ms))
                    return;
                m_values.Enqueue (ms);
                if (m_values.Count > Capacity)
                    m_values.Dequeue ();
            }
            public void Clear () => m_values.Clear ();

            public string Format ()
            {
                if (m_values.Count == 0)
                    return m_name + ": -";
                // The median is the upper middle value for an even count, and the 95th percentile
                // is the value at index ceil(n × 0.95) − 1. With 10 values these are indexes 5 and
                // 9; with 100 values, indexes 50 and 94.
                var sorted = m_values.OrderBy (v => v).ToArray ();
                return string.Format (CultureInfo.InvariantCulture,
                    "{0}: {1}, {2:0.0}, {3:0.0}, {4:0.0}, {5:0.0}",
                    m_name,
                    sorted.Length,
                    sorted.Average (),
                    sorted[sorted.Length / 2],
                    sorted[(int)Math.Min (sorted.Length - 1, Math.Ceiling (sorted.Length * 0.95) - 1)],
                    sorted[sorted.Length - 1]);
            }
        }
    }
}
