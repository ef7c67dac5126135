/*
 * Merges four lists of validator issue lines and an optional export flag into one readiness
 * verdict. Each line is classified by its leading prefix into an Entry with a source label and a
 * Level. Error entries become blocking issues and Warning entries become warnings, and a false
 * export flag adds one more blocking line. Ready depends only on whether any blocking line exists.
 * Empty output lists are then filled with "OK:" placeholder lines, and a capped text report is
 * assembled from the same data.
 */
using Grasshopper.Kernel;
using TordeTro.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace TordeTro.Components
{
    public class ValidationSummaryComponent : GH_Component
    {
        public ValidationSummaryComponent()
            : base(
                "Validation Summary",
                "ValidateSummary",
                "Combines stream, process, post, and G-code validation issue lists into one final job readiness summary.",
                "TordeTro",
                "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Both "OK:" and "Remark:" lines map to Ok, so they are counted but never block or warn.
        /// </summary>
        private enum Level
        {
            Ok,
            Warning,
            Error
        }

        /// <summary>
        /// Holds one classified issue line with its prefix already stripped from Message.
        /// </summary>
        private readonly struct Entry
        {
            public Entry(string source, Level level, string message)
            {
                Source = source;
                Level = level;
                Message = message;
            }

            public string Source { get; }
            public Level Level { get; }
            public string Message { get; }
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Stream Issues", "Stream", "Issues output from Validate Stream.", GH_ParamAccess.list);
            p.AddTextParameter("Process Issues", "Process", "Issues output from a process validator such as Validate Milling Job or Validate FDM Print.", GH_ParamAccess.list);
            p.AddTextParameter("Post Issues", "Post", "Issues output from Validate Post Compatibility.", GH_ParamAccess.list);
            p.AddTextParameter("GCode Text Issues", "GText", "Issues output from Validate GCode Text.", GH_ParamAccess.list);
            p.AddBooleanParameter("Export Ready", "Export", "Optional ready flag from Export GCode.", GH_ParamAccess.item);

            // With every input optional, an unconnected list simply stays empty and contributes no
            // entries.
            p[0].Optional = true;
            p[1].Optional = true;
            p[2].Optional = true;
            p[3].Optional = true;
            p[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Ready", "Ready", "True when no error-level issues were found and Export Ready is not false.", GH_ParamAccess.item);
            p.AddTextParameter("Blocking Issues", "Block", "Error-level issues that should be resolved before fabrication.", GH_ParamAccess.list);
            p.AddTextParameter("Warnings", "Warn", "Warning-level issues that should be reviewed.", GH_ParamAccess.list);
            p.AddTextParameter("All Issues", "All", "All normalized issue lines grouped by source.", GH_ParamAccess.list);
            p.AddTextParameter("Next Action", "Next", "Concise recommendation for the next action.", GH_ParamAccess.item);
            p.AddTextParameter("Report", "Report", "Readable validation readiness report.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> streamIssues = new List<string>();
            List<string> processIssues = new List<string>();
            List<string> postIssues = new List<string>();
            List<string> gcodeIssues = new List<string>();
            // The default is true so that a missing flag cannot block; hasExportReady records
            // whether the flag was actually supplied.
            bool exportReady = true;
            bool hasExportReady = false;

            DA.GetDataList(0, streamIssues);
            DA.GetDataList(1, processIssues);
            DA.GetDataList(2, postIssues);
            DA.GetDataList(3, gcodeIssues);
            hasExportReady = DA.GetData(4, ref exportReady);

            List<Entry> entries = new List<Entry>();
            // Call order fixes the order of lines in every output list: Stream, Process, Post,
            // then GCode Text.
            AddEntries(entries, "Stream", streamIssues);
            AddEntries(entries, "Process", processIssues);
            AddEntries(entries, "Post", postIssues);
            AddEntries(entries, "GCode Text", gcodeIssues);

            // Distinct deduplicates on the "Source: Message" text, so a message repeated within
            // one source appears once, while the same message from two sources appears twice.
            List<string> blocking = entries
                .Where(entry => entry.Level == Level.Error)
                .Select(entry => entry.Source + ": " + entry.Message)
                .Distinct()
                .ToList();
            List<string> warnings = entries
                .Where(entry => entry.Level == Level.Warning)
                .Select(entry => entry.Source + ": " + entry.Message)
                .Distinct()
                .ToList();
            // The Level name is embedded through enum ToString, producing lines such as "Post:
            // Warning: Feed too high".
            List<string> allIssues = entries
                .Where(entry => entry.Level != Level.Ok)
                .Select(entry => entry.Source + ": " + entry.Level + ": " + entry.Message)
                .Distinct()
                .ToList();

            // The export line is appended after deduplication and only when the flag was supplied
            // and false.
            if (hasExportReady && !exportReady)
            {
                blocking.Add("Export: Export component reported not ready.");
                allIssues.Add("Export: Error: Export component reported not ready.");
            }

            // Warnings never affect readiness; only blocking lines, including the export line, do.
            bool ready = blocking.Count == 0;
            // entries.Count includes Ok entries, so inputs that hold only "OK:" lines still count
            // as supplied.
            string nextAction = BuildNextAction(ready, blocking.Count, warnings.Count, entries.Count, hasExportReady, exportReady);

            // Message priority is blocking errors, then warnings, then missing input, then pass.
            // Empty inputs still produce Ready = true, but with a warning.
            if (!ready)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Validation summary found {blocking.Count} blocking issue(s).");
            }
            else if (warnings.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Validation summary found {warnings.Count} warning(s).");
            }
            else if (entries.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No validation issue inputs were supplied.");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Validation summary passed.");
            }

            // Placeholders are added only after ready and nextAction are computed, so they cannot
            // change the verdict. Their "OK:" prefix lets BuildReport filter them out.
            if (blocking.Count == 0) blocking.Add("OK: No blocking issues found.");
            if (warnings.Count == 0) warnings.Add("OK: No warnings found.");
            if (allIssues.Count == 0) allIssues.Add("OK: No issues found.");

            DA.SetData(0, ready);
            DA.SetDataList(1, blocking);
            DA.SetDataList(2, warnings);
            DA.SetDataList(3, allIssues);
            DA.SetData(4, nextAction);
            DA.SetData(5, BuildReport(ready, entries, blocking, warnings, allIssues, hasExportReady, exportReady, nextAction));
        }

        private static void AddEntries(List<Entry> entries, string source, IEnumerable<string> issues)
        {
            // Null lists and blank lines are skipped, so they create no entry.
            if (issues == null) return;

            foreach (string raw in issues)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                string text = raw.Trim();
                // Prefixes are matched case-insensitively after trimming, and each Substring
                // length equals its prefix length (3, 6, 8, 7). For example, "warning:  Feed high"
                // becomes a Warning with the message "Feed high".
                if (text.StartsWith("OK:", StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new Entry(source, Level.Ok, text.Substring(3).Trim()));
                }
                else if (text.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new Entry(source, Level.Error, text.Substring(6).Trim()));
                }
                else if (text.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new Entry(source, Level.Warning, text.Substring(8).Trim()));
                }
                else if (text.StartsWith("Remark:", StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new Entry(source, Level.Ok, text.Substring(7).Trim()));
                }
                else
                {
                    // Lines without a recognised prefix are treated as warnings, so "Check tool
                    // length" becomes a Warning with its full text.
                    entries.Add(new Entry(source, Level.Warning, text));
                }
            }
        }

        /// <summary>
        /// Checks are ordered so that blocking errors outrank missing input, and missing input
        /// outranks warnings.
        /// </summary>
        private static string BuildNextAction(bool ready, int blocking, int warnings, int suppliedEntries, bool hasExportReady, bool exportReady)
        {
            if (blocking > 0) return "Resolve blocking errors before fabrication or export.";
            if (suppliedEntries == 0) return "Connect validator issue outputs before trusting this readiness summary.";
            if (hasExportReady && !exportReady) return "Fix export path/permission issues, then re-export.";
            if (warnings > 0) return "Review warnings, then export or run a short dry-run if acceptable.";
            return "Ready for export or machine-specific post processing.";
        }

        private static string BuildReport(
            bool ready,
            IReadOnlyList<Entry> entries,
            IReadOnlyList<string> blocking,
            IReadOnlyList<string> warnings,
            IReadOnlyList<string> allIssues,
            bool hasExportReady,
            bool exportReady,
            string nextAction)
        {
            // These counts come from entries before deduplication, so two identical error lines
            // report "Errors: 2" while the Blocking Issues list holds one line.
            int errorLines = entries.Count(entry => entry.Level == Level.Error);
            int warningLines = entries.Count(entry => entry.Level == Level.Warning);
            int okLines = entries.Count(entry => entry.Level == Level.Ok);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Status: " + (ready ? (warningLines > 0 ? "Ready with warnings" : "Ready") : "Blocked"));
            // Adds one for the export flag, because that issue exists only in the string lists and
            // not in entries.
            sb.AppendLine("Errors: " + (errorLines + (hasExportReady && !exportReady ? 1 : 0)));
            sb.AppendLine("Warnings: " + warningLines);
            sb.AppendLine("OK Lines: " + okLines);
            sb.AppendLine("Validation Inputs: " + entries.Count);
            sb.AppendLine("Export Ready: " + (hasExportReady ? (exportReady ? "Yes" : "No") : "Not supplied"));
            sb.AppendLine("Next Action: " + nextAction);

            // Placeholder "OK:" lines are excluded; at most 12 issues are listed, so 15 issues
            // print 12 lines plus "- ... 3 more issue(s)".
            if (allIssues.Count > 0 && allIssues.Any(issue => !issue.StartsWith("OK:", StringComparison.OrdinalIgnoreCase)))
            {
                sb.AppendLine("Issues:");
                foreach (string issue in allIssues.Where(issue => !issue.StartsWith("OK:", StringComparison.OrdinalIgnoreCase)).Take(12))
                {
                    sb.AppendLine("- " + issue);
                }

                int remaining = allIssues.Count(issue => !issue.StartsWith("OK:", StringComparison.OrdinalIgnoreCase)) - 12;
                if (remaining > 0) sb.AppendLine("- ... " + remaining + " more issue(s)");
            }
            else
            {
                sb.AppendLine("Issues: None");
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        protected override Bitmap Icon => IconLoader.Load("ValidationSummaryIcon.png");
        public override Guid ComponentGuid => new Guid("224E1E3A-00BC-49ED-95C1-47EA61A35A2B");
    }
}
