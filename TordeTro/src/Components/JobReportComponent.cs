/*
 * Turns an optional G-code settings stream, toolpath curves, issue strings, planning numbers, a
 * post profile and export status into one multi-line text report and a few measured outputs.
 * SolveInstance reads all nine optional inputs, keeps only the valid curves, and measures their
 * total length and XY bounds once. It then passes those same results to BuildReport, BuildSummary
 * and the outputs, so every output describes the same curves. BuildReport writes header lines and
 * then calls the stream, post, export and laser-operation section writers in that order on one
 * StringBuilder, ending with the issues. Inputs left empty give "None supplied" style lines, not
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Parameters;
using TordeTro.Posts;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class JobReportComponent : GH_Component
    {
        public JobReportComponent()
            : base(
                  "Job Report",
                  "JobReport",
                  "Builds a readable fabrication job report from a stream, toolpaths, and optional validation/planning notes.",
                  "TordeTro",
                  "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Every input is marked optional, so the component still solves and writes a report when
        /// nothing is connected. The indices 0 to 8 set here are the ones SolveInstance reads by
        /// position.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(new Param_GCodeSettings(),
                "GCode Stream",
                "G",
                "Optional process stream to report.",
                GH_ParamAccess.item);
            p[0].Optional = true;

            p.AddCurveParameter("Toolpaths",
                "TP",
                "Optional toolpaths or prepared fabrication curves.",
                GH_ParamAccess.list);
            p[1].Optional = true;

            p.AddTextParameter("Issues",
                "I",
                "Optional validation issues or warnings to include.",
                GH_ParamAccess.list);
            p[2].Optional = true;

            p.AddTextParameter("Job Name",
                "N",
                "Optional report/job name.",
                GH_ParamAccess.item,
                "TordeTro Job");
            p[3].Optional = true;

            p.AddNumberParameter("Rapid Length",
                "RL",
                "Optional rapid length from a planning component.",
                GH_ParamAccess.item,
                0.0);
            p[4].Optional = true;

            p.AddNumberParameter("Estimated Time (min)",
                "T",
                "Optional estimated total time in minutes.",
                GH_ParamAccess.item,
                0.0);
            p[5].Optional = true;

            p.AddParameter(new Param_PostProfile(),
                "Post Profile",
                "Post",
                "Optional post profile used for final controller/export targeting.",
                GH_ParamAccess.item);
            p[6].Optional = true;

            p.AddTextParameter("Export Path",
                "Path",
                "Optional resolved export path from Export GCode.",
                GH_ParamAccess.item);
            p[7].Optional = true;

            p.AddBooleanParameter("Export Ready",
                "Ready",
                "Optional ready output from Export GCode.",
                GH_ParamAccess.item);
            p[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Report",
                "R",
                "Readable fabrication job report.",
                GH_ParamAccess.item);
            p.AddTextParameter("Process",
                "P",
                "Detected process type.",
                GH_ParamAccess.item);
            p.AddIntegerParameter("Toolpath Count",
                "C",
                "Valid toolpath count.",
                GH_ParamAccess.item);
            p.AddNumberParameter("Cut Length",
                "CL",
                "Total toolpath length.",
                GH_ParamAccess.item);
            p.AddRectangleParameter("Bounds",
                "B",
                "XY bounds of valid toolpaths.",
                GH_ParamAccess.item);
            p.AddTextParameter("Summary",
                "S",
                "Short report summary.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Defaults are set before each read because GetData leaves the variable untouched when an
        /// input has no data. An empty Job Name is therefore kept as "TordeTro Job".
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings gSettings = null;
            var toolpathsInput = new List<Curve>();
            var issuesInput = new List<string>();
            string jobName = "TordeTro Job";
            double rapidLength = 0.0;
            double estimatedTime = 0.0;
            GH_PostProfile ghPost = null;
            string exportPath = string.Empty;
            bool exportReady = false;

            DA.GetData(0, ref gSettings);
            DA.GetDataList(1, toolpathsInput);
            DA.GetDataList(2, issuesInput);
            DA.GetData(3, ref jobName);
            DA.GetData(4, ref rapidLength);
            DA.GetData(5, ref estimatedTime);
            // The post, path and ready reads keep their success flags. This lets an input that was
            // never supplied be told apart from a default value such as false or an empty string.
            bool hasPost = DA.GetData(6, ref ghPost);
            bool hasExportPath = DA.GetData(7, ref exportPath);
            bool hasExportReady = DA.GetData(8, ref exportReady);

            var settings = gSettings?.Value;
            var post = hasPost ? ghPost?.Value : null;
            string process = GetProcessName(settings);
            // Null and invalid curves are dropped before any measuring. Count, length, bounds and
            // laser tags therefore all come from the same filtered list.
            var validToolpaths = toolpathsInput.Where(curve => curve != null && curve.IsValid).ToList();
            double cutLength = validToolpaths.Sum(curve => curve.GetLength());
            var bounds = ComputeBounds(validToolpaths);

            // A blank or whitespace job name falls back to "TordeTro Job", and any other name is
            // trimmed. The skipped count is the input count minus the valid count, so 5 curves
            // with 2 invalid report "3 valid, 2 skipped".
            string report = BuildReport(
                string.IsNullOrWhiteSpace(jobName) ? "TordeTro Job" : jobName.Trim(),
                process,
                settings,
                validToolpaths,
                toolpathsInput.Count - validToolpaths.Count,
                cutLength,
                rapidLength,
                estimatedTime,
                bounds,
                post,
                hasExportPath ? exportPath : string.Empty,
                hasExportReady ? (bool?)exportReady : null,
                issuesInput);

            DA.SetData(0, report);
            DA.SetData(1, process);
            DA.SetData(2, validToolpaths.Count);
            DA.SetData(3, cutLength);
            DA.SetData(4, BuildBoundsRectangle(bounds));
            // The summary gets the same tri-state ready value as the report, where null means the
            // input was not supplied. Both texts therefore say the same thing about export status.
            DA.SetData(5, BuildSummary(process, validToolpaths.Count, cutLength, post, hasExportReady ? (bool?)exportReady : null, issuesInput));
        }

        /// <summary>
        /// The "0.###" format shows up to three decimals and drops trailing zeros. For example,
        /// 12.5 prints as "12.5" and 3.14159 prints as "3.142".
        /// </summary>
        private static string BuildReport(
            string jobName,
            string process,
            BaseGCodeSettings settings,
            IReadOnlyList<Curve> toolpaths,
            int invalidToolpathCount,
            double cutLength,
            double rapidLength,
            double estimatedTime,
            BoundingBox bounds,
            PostProfile post,
            string exportPath,
            bool? exportReady,
            IReadOnlyList<string> issues)
        {
            var builder = new StringBuilder();
            builder.AppendLine(jobName);
            builder.AppendLine($"Process: {process}");
            builder.AppendLine($"Toolpaths: {toolpaths.Count} valid, {Math.Max(0, invalidToolpathCount)} skipped");
            builder.AppendLine($"Cut Length: {cutLength:0.###}");
            // Rapid length and estimated time are only printed when greater than zero. Their 0.0
            // defaults, meaning not supplied, leave no line, and so would a real zero.
            if (rapidLength > 0.0)
            {
                builder.AppendLine($"Rapid Length: {rapidLength:0.###}");
            }
            if (estimatedTime > 0.0)
            {
                builder.AppendLine($"Estimated Time: {estimatedTime:0.###} min");
            }
            // An invalid box, which ComputeBounds returns when no curve gave usable bounds, prints
            // "Unset" instead of coordinates. Size is the Max minus Min difference, so X from 2 to
            // 10 prints as 8.
            if (bounds.IsValid)
            {
                builder.AppendLine($"Bounds XY: {bounds.Min.X:0.###},{bounds.Min.Y:0.###} to {bounds.Max.X:0.###},{bounds.Max.Y:0.###}");
                builder.AppendLine($"Size XY: {(bounds.Max.X - bounds.Min.X):0.###} x {(bounds.Max.Y - bounds.Min.Y):0.###}");
            }
            else
            {
                builder.AppendLine("Bounds XY: Unset");
            }

            AppendStreamSection(builder, settings);
            AppendPostSection(builder, post);
            AppendExportSection(builder, exportPath, exportReady);
            AppendLaserOperationSection(builder, toolpaths);

            // The header depends on the raw list count, but the items are filtered to non-blank
            // entries. A list holding only blank strings writes "Issues:" with no items under it.
            if (issues.Count > 0)
            {
                builder.AppendLine("Issues:");
                foreach (string issue in issues.Where(issue => !string.IsNullOrWhiteSpace(issue)))
                {
                    builder.AppendLine($"- {issue.Trim()}");
                }
            }
            else
            {
                builder.AppendLine("Issues: None supplied");
            }

            // TrimEnd removes the newline left by the last AppendLine, so the report ends on its
            // last text line.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// A null post writes one line and returns early. Otherwise it writes a fixed block of
        /// settings lines.
        /// </summary>
        private static void AppendPostSection(StringBuilder builder, PostProfile post)
        {
            if (post == null)
            {
                builder.AppendLine("Post: None supplied");
                return;
            }

            builder.AppendLine("Post:");
            builder.AppendLine($"- Name: {post.Name}");
            builder.AppendLine($"- Controller: {post.Controller}");
            builder.AppendLine($"- Extension: {post.NormalizedExtension()}");
            builder.AppendLine($"- Comments: {post.CommentStyle}");
            // The Math.Max calls only change what is printed, not the profile. A start of -5 shows
            // as N0, and an increment of 0 shows as step 1.
            builder.AppendLine($"- Line Numbers: {(post.AddLineNumbers ? $"On (N{Math.Max(0, post.LineNumberStart)}, step {Math.Max(1, post.LineNumberIncrement)})" : "Off")}");
            builder.AppendLine($"- Decimals: {Math.Max(0, post.DecimalPlaces)}, Trim Zeros: {(post.TrimTrailingZeros ? "On" : "Off")}");
            // A null replacement collection is reported as 0 rather than throwing.
            builder.AppendLine($"- Custom Replacements: {post.CommandReplacements?.Count ?? 0}");
            builder.AppendLine($"- Arcs/Helical: {(post.SupportsArcs ? "Arcs" : "No arcs")}, {(post.SupportsHelicalMoves ? "Helical" : "No helical")}");
            // The knife axis line is only written when a letter is set. It is trimmed and
            // upper-cased, so " a " prints as "A".
            if (!string.IsNullOrWhiteSpace(post.KnifeRotaryAxisLetter))
                builder.AppendLine($"- Knife Axis: {post.KnifeRotaryAxisLetter.Trim().ToUpperInvariant()}");
        }

        /// <summary>
        /// The section is omitted, with only a "None supplied" line, when there is neither a
        /// non-blank path nor a ready value. Otherwise each piece that is present gets its own
        /// line.
        /// </summary>
        private static void AppendExportSection(StringBuilder builder, string exportPath, bool? exportReady)
        {
            bool hasPath = !string.IsNullOrWhiteSpace(exportPath);
            if (!hasPath && !exportReady.HasValue)
            {
                builder.AppendLine("Export: None supplied");
                return;
            }

            builder.AppendLine("Export:");
            if (exportReady.HasValue) builder.AppendLine($"- Ready: {(exportReady.Value ? "Yes" : "No")}");
            if (hasPath) builder.AppendLine($"- Path: {exportPath.Trim()}");
        }

        /// <summary>
        /// Lines common to every settings type are written first. Then the pattern-matching switch
        /// adds process-specific lines for the matched subtype. A subtype that no case matches gets
        /// only the common lines.
        /// </summary>
        private static void AppendStreamSection(StringBuilder builder, BaseGCodeSettings settings)
        {
            if (settings == null)
            {
                builder.AppendLine("Stream: None supplied");
                return;
            }

            builder.AppendLine("Stream:");
            builder.AppendLine($"- Feed Rate: {settings.FeedRate:0.###}");
            builder.AppendLine($"- Units: {settings.Unit}");
            builder.AppendLine($"- Coordinate Mode: {settings.CoordMode}");
            builder.AppendLine($"- Plane: {settings.Plane}");
            builder.AppendLine($"- Safe Height: {settings.SafeHeight:0.###}");

            switch (settings)
            {
                case MillingGCodeSettings milling:
                    builder.AppendLine($"- Spindle: {milling.SpindleSpeed:0.###}");
                    builder.AppendLine($"- Tool: {(milling.Tool == null ? "(unset)" : $"{milling.Tool.Name} Ø{milling.Tool.Diameter:0.###}")}");
                    builder.AppendLine($"- Coolant: {milling.CoolantState}");
                    break;
                case PrintingGCodeSettings printing:
                    builder.AppendLine($"- Material: {printing.Material}");
                    builder.AppendLine($"- Nozzle/Layer: {printing.NozzleDiameter:0.###} / {printing.LayerHeight:0.###}");
                    builder.AppendLine($"- Temps: {printing.ExtruderTemp:0.###} hotend, {printing.BedTemp:0.###} bed");
                    break;
                case LaserCuttingGCodeSettings laser:
                    builder.AppendLine($"- Laser Power: {laser.LaserPower:0.###}");
                    builder.AppendLine($"- Material: {laser.Material} ({laser.Thickness:0.###})");
                    builder.AppendLine($"- Kerf: {(laser.EnableKerfCompensation ? "On" : "Off")} {laser.KerfWidth():0.###}");
                    break;
                case DragKnifeGCodeSettings dragKnife:
                    builder.AppendLine($"- Knife Offset: {dragKnife.KnifeOffset:0.###}");
                    builder.AppendLine($"- Cut Depth: {dragKnife.CutDepth:0.###}");
                    builder.AppendLine($"- Oscillation: {(dragKnife.EnableOscillation ? "On" : "Off")}");
                    break;
                case TangentialKnifeGCodeSettings tangential:
                    builder.AppendLine($"- Rotation Axis: {tangential.RotationAxisLetter}");
                    builder.AppendLine($"- Cut Depth: {tangential.CutDepth:0.###}");
                    builder.AppendLine($"- Oscillation: {(tangential.EnableOscillation ? "On" : "Off")}");
                    break;
                case WaterjetGCodeSettings waterjet:
                    builder.AppendLine($"- Pressure: {waterjet.WaterPressure:0.###}");
                    builder.AppendLine($"- Quality: {waterjet.DefaultQuality}");
                    break;
            }
        }

        private static void AppendLaserOperationSection(StringBuilder builder, IReadOnlyList<Curve> toolpaths)
        {
            // The operation tag is read from each valid curve, and blank tags are ignored. Tags
            // are trimmed and grouped ignoring case, and the groups are sorted by name. For
            // example, "Cut", "cut " and "Engrave" give "Cut: 2" and "Engrave: 1", and each group
            // is labelled with the spelling it first met.
            var counts = toolpaths.Select(curve => LaserCurveMetadata.ReadOperationType(curve)).Where(operation => !string.IsNullOrWhiteSpace(operation)).Select(operation => operation.Trim()).GroupBy(operation => operation, StringComparer.OrdinalIgnoreCase).OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase).ToList();
            // When no curve carries an operation tag, the whole section is left out, heading
            // included.
            if (counts.Count == 0) return;

            builder.AppendLine("Laser Operations:");
            foreach (var group in counts)
            {
                builder.AppendLine($"- {group.Key}: {group.Count()}");
            }
        }

        /// <summary>
        /// The issue count counts only non-blank entries, unlike the report header check. The last
        /// line uses Append so the summary has no trailing newline.
        /// </summary>
        private static string BuildSummary(string process, int count, double cutLength, PostProfile post, bool? exportReady, IReadOnlyList<string> issues)
        {
            int issueCount = issues.Count(issue => !string.IsNullOrWhiteSpace(issue));
            var builder = new StringBuilder();
            builder.AppendLine($"Process: {process}");
            builder.AppendLine($"Toolpaths: {count}");
            builder.AppendLine($"Cut Length: {cutLength:0.###}");
            builder.AppendLine($"Post: {(post == null ? "(none)" : post.Name + " " + post.NormalizedExtension())}");
            builder.AppendLine($"Export Ready: {(!exportReady.HasValue ? "(not supplied)" : exportReady.Value ? "Yes" : "No")}");
            builder.Append($"Issues: {issueCount}");
            return builder.ToString();
        }

        /// <summary>
        /// A null settings value maps to "Unspecified". Any settings subtype without a named case
        /// falls back to its runtime class name, so the process output is never empty.
        /// </summary>
        private static string GetProcessName(BaseGCodeSettings settings)
        {
            return settings switch
            {
                MillingGCodeSettings => "Milling",
                PrintingGCodeSettings => "FDM",
                LaserCuttingGCodeSettings => "Laser",
                DragKnifeGCodeSettings => "Drag Knife",
                TangentialKnifeGCodeSettings => "Tangential Knife",
                WaterjetGCodeSettings => "Waterjet",
                null => "Unspecified",
                _ => settings.GetType().Name
            };
        }

        /// <summary>
        /// The first valid curve box seeds the result, and later valid boxes are merged into it.
        /// Curves whose boxes are invalid are skipped. With no valid box at all, BoundingBox.Empty
        /// is returned, and callers treat it as unset because it is not valid.
        /// </summary>
        private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
        {
            bool hasBounds = false;
            BoundingBox bounds = BoundingBox.Empty;

            foreach (Curve curve in curves)
            {
                // Passing true asks for the accurate bounding box rather than a faster, looser
                // estimate.
                BoundingBox curveBounds = curve.GetBoundingBox(true);
                if (!curveBounds.IsValid)
                    continue;

                if (!hasBounds)
                {
                    bounds = curveBounds;
                    hasBounds = true;
                    continue;
                }

                bounds.Union(curveBounds);
            }

            return hasBounds ? bounds : BoundingBox.Empty;
        }

        /// <summary>
        /// Z is discarded, and the rectangle lies on the world XY plane spanning the box's X and Y
        /// ranges. An invalid box gives Rectangle3d.Unset instead.
        /// </summary>
        private static Rectangle3d BuildBoundsRectangle(BoundingBox bounds)
        {
            if (!bounds.IsValid)
                return Rectangle3d.Unset;

            return new Rectangle3d(
                Plane.WorldXY,
                new Interval(bounds.Min.X, bounds.Max.X),
                new Interval(bounds.Min.Y, bounds.Max.Y));
        }

        public override Guid ComponentGuid => new Guid("C16019EA-C5C8-4C4A-B117-170457EE3077");

        protected override Bitmap Icon => IconLoader.Load("JobReportIcon.png");
    }
}
