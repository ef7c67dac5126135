// --- SafeMoveHelper.cs ---
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace TordeTro
{
    public static class SafeMoveHelper
    {
        private const string NumFmt = "F2";
        private const string SafeFlagKey = "mm_safe";

        /// <summary>
        /// Takes your toolpath curves, optionally adds safe-height rapids between them,
        /// and returns an ordered geometry sequence ready for G-code.
        /// No console prints. Uses Grasshopper runtime warnings from the caller if needed.
        /// </summary>
        public static Result InsertSafeHeightMoves(
            IList<Curve> curvesIn,
            double safeHeight,
            bool prependLeadIn,
            bool optimizeOrder)
        {
            var result = new Result();
            if (curvesIn == null || curvesIn.Count == 0) return result;

            // 1) Optional: reorder with the optimizer (by Z, then XY)
            List<Curve> curves = optimizeOrder
                ? ToolpathOptimizerClass.OptimizeByZThenXY(                                          // static from ToolpathOptimizerClass
                    curvesIn.ToList(),
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001,
                    ToolpathOptimizerClass.LayerOrder.DescendingZ,                                    // from ToolpathOptimizerClass
                    xySeed: curvesIn[0].PointAtStart)                                                 // optional "smart start"
                : curvesIn.ToList();

            // 2) Optional initial lead-in rapid: [Above safety height, first start]
            if (prependLeadIn)
            {
                var s0 = curves[0].PointAtStart;
                var lift = new Point3d(s0.X, s0.Y, safeHeight);
                var plc = new PolylineCurve(new Polyline(new[] { lift, s0 }));
                plc.UserDictionary.Set(SafeFlagKey, true);
                result.SafeMoves.Add(plc);
                result.Combined.Add(plc);
            }

            // 3) After each toolpath: lift at END XY, then travel at safe Z and approach the next start
            for (int k = 0; k < curves.Count; k++)
            {
                var c = curves[k];
                result.Combined.Add(c);

                var end = c.PointAtEnd;                                 // end at drawing Z
                var lift = new Point3d(end.X, end.Y, safeHeight);       // lift at END XY

                var liftCurve = new PolylineCurve(new Polyline(new[] { end, lift }));
                liftCurve.UserDictionary.Set(SafeFlagKey, true);
                result.SafeMoves.Add(liftCurve);
                result.Combined.Add(liftCurve);

                if (k < curves.Count - 1)
                {
                    var nextStart = curves[k + 1].PointAtStart;                          // approach at drawing Z
                    var overNext = new Point3d(nextStart.X, nextStart.Y, safeHeight);    // travel at safe Z

                    var plc = new PolylineCurve(new Polyline(new[] { lift, overNext, nextStart }));
                    plc.UserDictionary.Set(SafeFlagKey, true);
                    result.SafeMoves.Add(plc);
                    result.Combined.Add(plc);
                }
            }

            return result;
        }

        /// <summary>
        /// Appends geometry to the G-code stream in the given order.
        /// Does NOT show any boxes or prints to console.
        /// Throws InvalidOperationException for unsupported settings.
        /// </summary>

        public static void AppendToGCodeStream(BaseGCodeSettings settings, Result result, double modelTolerance)
        {
            if (result == null) return;

            AppendToGCodeStream(settings, result.Combined, modelTolerance);
        }

        public static void AppendToGCodeStream(
            BaseGCodeSettings settings,
            IList<Curve> combinedInOrder,
            double modelTolerance)
        {
            if (settings == null || combinedInOrder == null || combinedInOrder.Count == 0) return;

            // Init stream if empty
            if (string.IsNullOrWhiteSpace(settings.GCode.ToString()))
                settings.InitializeGCodeStream();

            // Pick writer (Milling/Printing supported here)
            BaseGCodeWriter writer = CreateWriter(settings);
            if (writer == null)
                throw new InvalidOperationException("Unsupported GCodeSettings type for this writer.");

            int emitted = 0;

            foreach (var crv in combinedInOrder)
            {
                // Safe moves are PolylineCurves with UserDictionary["mm_safe"] = true
                // Always rapid those segments explicitly.
                if (IsTaggedSafeMove(crv))
                {
                    var plc = (PolylineCurve)crv;
                    AppendSafePolylineSmart(settings, plc);
                    continue;
                }


                // Otherwise (curve/polyline toolpath), go through the machine-specific writer
                writer.AddToolpath(crv, modelTolerance);
                var lines = writer.GetGCodeLines();
                // The writer returns all the lines it has built so far, so only those past the
                // emitted count are new; this relies on the list only ever growing.
                for (int i = emitted; i < lines.Count; i++)
                    settings.GCode.AppendLine(lines[i]);

                emitted = lines.Count;
            }
        }


        // ===== Helpers =====

        private static bool IsTaggedSafeMove(Curve c)
        {
            if (c is PolylineCurve plc && plc.UserDictionary != null &&
                plc.UserDictionary.TryGetBool(SafeFlagKey, out bool flag))
                return flag;

            return false;
        }

        private static BaseGCodeWriter CreateWriter(BaseGCodeSettings s) => s switch
        {
            MillingGCodeSettings ms => new MillingGCodeWriter(ms),
            PrintingGCodeSettings ps => new PrintingGCodeWriter(ps),
            _ => null
        };

        private static void AppendSafePolylineSmart(BaseGCodeSettings settings, PolylineCurve plc)
        {
            if (!plc.TryGetPolyline(out var poly) || poly.Count == 0) return;

            var sb = settings.GCode;

            // 1) Start at first point (lift) rapid
            var a = poly[0];
            sb.AppendLine($"G0 X{a.X.ToString(NumFmt, CultureInfo.InvariantCulture)} Y{a.Y.ToString(NumFmt, CultureInfo.InvariantCulture)} Z{a.Z.ToString(NumFmt, CultureInfo.InvariantCulture)}");

            // 2) Intermediate pivots (rare for safe-height travels) rapid
            for (int i = 1; i < poly.Count - 1; i++)
            {
                var p = poly[i];
                sb.AppendLine($"G0 X{p.X.ToString(NumFmt, CultureInfo.InvariantCulture)} Y{p.Y.ToString(NumFmt, CultureInfo.InvariantCulture)} Z{p.Z.ToString(NumFmt, CultureInfo.InvariantCulture)}");
            }

            // 3) End point with feed semantics:
            if (poly.Count > 1)
            {
                var last = poly[poly.Count - 1];
                var prev = poly[poly.Count - 2];

                // The 1e-6 margin keeps floating-point noise from turning a level move into a
                // plunge.
                bool isFinalDescent = last.Z + 1e-6 < prev.Z; // descending to drawing Z

                if (isFinalDescent)
                {
                    // Optional: slow plunge (G1) for the final descent, then restore milling feed
                    double plunge = settings.FeedRate;
                    // Plunge feed is used only for milling; other processes plunge at their
                    // regular feed.
                    if (settings is MillingGCodeSettings ms) plunge = ms.PlungeFeedRate;

                    sb.AppendLine($"F{plunge.ToString(NumFmt, CultureInfo.InvariantCulture)}");
                    sb.AppendLine($"G1 X{last.X.ToString(NumFmt, CultureInfo.InvariantCulture)} Y{last.Y.ToString(NumFmt, CultureInfo.InvariantCulture)} Z{last.Z.ToString(NumFmt, CultureInfo.InvariantCulture)}");
                    // The regular feed is restored so the next cutting move does not run at plunge
                    // speed.
                    sb.AppendLine($"F{settings.FeedRate.ToString(NumFmt, CultureInfo.InvariantCulture)}"); // restore milling feed
                }
                else
                {
                    // Transit segment should already be rapid
                    sb.AppendLine($"G0 X{last.X.ToString(NumFmt, CultureInfo.InvariantCulture)} Y{last.Y.ToString(NumFmt, CultureInfo.InvariantCulture)} Z{last.Z.ToString(NumFmt, CultureInfo.InvariantCulture)}");
                }

                // The position is updated only for polylines with at least 2 points; a
                // single-point polyline emits a rapid but leaves the position unchanged.
                settings.CurrentPosition = last;
            }
        }

        // ===== Result type =====
        public class Result
        {
            /// <summary>Combined, ordered geometry sequence to append to G-code (curves + safe rapids)</summary>
            public List<Curve> Combined { get; } = new List<Curve>();
            /// <summary>Optionally keep the generated safe-move polylines (for gizmos, debugging, selecting)</summary>
            public List<PolylineCurve> SafeMoves { get; } = new List<PolylineCurve>();
        }
    }
}
