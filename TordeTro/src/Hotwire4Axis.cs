/*
 * Generates three G-code texts for a hotwire cutter: a left-carriage program, a right-carriage
 * program and a combined listing. Curves are paired by list index, and each pair is sampled at
 * equal arc-length spacing into matching point counts, so move k in the left program corresponds
 * to move k in the right. All three texts get the same header and footer, and the combined text
 * holds both moves of each step as comment lines. Extra curves beyond the shorter list are ignored
 * with a warning, and a summary reports counts, lengths and the settings used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    public class Hotwire4Axis : GH_Component
    {
        public Hotwire4Axis()
      : base("Hotwire 4-Axis",
                   "HW4",
                   "Generates synchronized G-code for left and right hotwire carriages from paired curves.",
                   "TordeTro", "Hotwire")
        { }

        protected override System.Drawing.Bitmap Icon => null;

        public override Guid ComponentGuid => new Guid("F2C7F3A5-5A13-40B7-93F0-6E0C01F359C4");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Left Curves", "L", "Left-side curves (list)", GH_ParamAccess.list);
            p.AddCurveParameter("Right Curves", "R", "Right-side curves (list)", GH_ParamAccess.list);
            p.AddNumberParameter("Tolerance", "T", "Polyline tolerance", GH_ParamAccess.item, 0.01);
            p.AddNumberParameter("Feed", "F", "Feed rate (mm/min)", GH_ParamAccess.item, 1000.0);
            // Sample divides by (n − 1), which is why SolveInstance raises this to at least 2.
            p.AddIntegerParameter("Samples", "N", "Samples per curve (>=2)", GH_ParamAccess.item, 200);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("GCode Left", "GL", "Left carriage G-code", GH_ParamAccess.item);
            p.AddTextParameter("GCode Right", "GR", "Right carriage G-code", GH_ParamAccess.item);
            p.AddTextParameter("GCode Combined", "G", "Combined G-code (commented axes)", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable 4-axis hotwire generation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var leftCurves = new List<Curve>();
            var rightCurves = new List<Curve>();

            double tol = 0.01, feed = 1000.0;
            int samples = 200;

            // Either curve list failing to arrive stops the solve with no output; tolerance, feed
            // and samples keep these defaults when not supplied.
            if (!DA.GetDataList(0, leftCurves)) return;
            if (!DA.GetDataList(1, rightCurves)) return;
            DA.GetData(2, ref tol);
            DA.GetData(3, ref feed);
            DA.GetData(4, ref samples);
            // For example 0, 1 or −5 become 2, which yields only the start and end point of each
            // curve.
            samples = Math.Max(2, samples);

            var gL = new System.Text.StringBuilder();
            var gR = new System.Text.StringBuilder();
            var gC = new System.Text.StringBuilder();

            // Light canonical header (optional)
            void Header(System.Text.StringBuilder s)
            {
                s.AppendLine("%");
                s.AppendLine("G21");
                s.AppendLine("G90");
            }
            // Each output opens with "%", G21 (millimetres) and G90 (absolute coordinates).
            Header(gL); Header(gR); Header(gC);

            // Only the first min(count) pairs are processed; with 5 left and 3 right curves, the
            // last two left curves are unused.
            int pairs = Math.Min(leftCurves.Count, rightCurves.Count);
            int attemptedPairs = 0;
            int trimmedPairs = 0;
            int totalMoves = 0;
            double totalLeftLength = 0.0;
            double totalRightLength = 0.0;

            for (int i = 0; i < pairs; i++)
            {
                // An invalid pair is skipped on both sides, so the left and right programs stay
                // step-aligned.
                if (leftCurves[i] == null || rightCurves[i] == null || !leftCurves[i].IsValid || !rightCurves[i].IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Skipping invalid hotwire pair {i}.");
                    continue;
                }

                var a = Sample(leftCurves[i], samples, tol);
                var b = Sample(rightCurves[i], samples, tol);

                // Counts differ when one curve has zero length, since Sample then returns just two
                // points. Trimming keeps the leading points, so with n = 200 the other side moves
                // only to its start and the point 1/199 along it.
                if (a.Count != b.Count)
                {
                    int n = Math.Min(a.Count, b.Count);
                    a = a.Take(n).ToList();
                    b = b.Take(n).ToList();
                    trimmedPairs++;
                }
                // Lengths are measured on the full curves even when their samples were trimmed.
                attemptedPairs++;
                totalLeftLength += leftCurves[i].GetLength();
                totalRightLength += rightCurves[i].GetLength();

                for (int k = 0; k < a.Count; k++)
                {
                    var pL = a[k];
                    var pR = b[k];

                    // Invariant formatting keeps a dot as decimal separator in any locale;
                    // coordinates get two decimals and the feed is repeated on every move.
                    var lx = FormattableString.Invariant($"G01 X{pL.X:F2} Y{pL.Y:F2} Z{pL.Z:F2} F{feed}");
                    var rx = FormattableString.Invariant($"G01 X{pR.X:F2} Y{pR.Y:F2} Z{pR.Z:F2} F{feed}");

                    gL.AppendLine(lx);
                    gR.AppendLine(rx);
                    // Both moves are written behind ";", so every move in the combined text is a
                    // comment.
                    gC.AppendLine($"; L: {lx}");
                    gC.AppendLine($"; R: {rx}");
                    totalMoves++;
                }
            }

            // The warning reports the pair count, which is the smaller of the two list lengths.
            if (leftCurves.Count != rightCurves.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                  $"Left/right curve counts differ. Generated {pairs} pair(s).");
            }

            // Light canonical footer (optional)
            gL.AppendLine("M30"); gL.AppendLine("%");
            // Each output ends with M30 followed by "%".
            gR.AppendLine("M30"); gR.AppendLine("%");
            gC.AppendLine("M30"); gC.AppendLine("%");

            DA.SetData(0, gL.ToString());
            DA.SetData(1, gR.ToString());
            DA.SetData(2, gC.ToString());
            // By position, the pair count fills the "Attempted Pairs" line and attemptedPairs,
            // which counts pairs that passed validation, fills "Valid Pairs".
            DA.SetData(3, BuildSummary(leftCurves.Count, rightCurves.Count, pairs, attemptedPairs,
                trimmedPairs, totalMoves, totalLeftLength, totalRightLength, feed, samples, tol));
        }

        private static string BuildSummary(
            int leftCount,
            int rightCount,
            int attemptedPairs,
            int validPairs,
            int trimmedPairs,
            int moveCount,
            double leftLength,
            double rightLength,
            double feed,
            int samples,
            double tolerance)
            => $"Left Curves: {leftCount}\n" +
               $"Right Curves: {rightCount}\n" +
               $"Attempted Pairs: {attemptedPairs}\n" +
               $"Valid Pairs: {validPairs}\n" +
               $"Trimmed Pairs: {trimmedPairs}\n" +
               $"Synchronized Moves: {moveCount}\n" +
               $"Left Length: {leftLength:0.###}\n" +
               $"Right Length: {rightLength:0.###}\n" +
               $"Feed: {feed:0.###}\n" +
               $"Samples: {samples}\n" +
               $"Tolerance: {tolerance:0.###}";

        /// <summary>
        /// Returns n points at equal arc-length steps from 0 to the full length inclusive; length
        /// 100 with n = 5 gives 0, 25, 50, 75, 100. A curve of zero or negative length yields its
        /// start and end regardless of n.
        /// </summary>
        private static List<Point3d> Sample(Curve c, int n, double tol)
        {
            var list = new List<Point3d>(n);
            double len = c.GetLength();
            if (len <= 0) { list.Add(c.PointAtStart); list.Add(c.PointAtEnd); return list; }
            for (int i = 0; i < n; i++)
            {
                double lenT = len * (i / (double)(n - 1));
                c.LengthParameter(lenT, out double t);
                list.Add(c.PointAt(t));
            }
            return list;
        }
    }
}
