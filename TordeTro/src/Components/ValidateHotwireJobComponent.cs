/*
 * Validates a hotwire cutting job inside Grasshopper: SolveInstance reads the curves and numbers,
 * filters each curve list, then adds errors and warnings to one shared issue list. The checks
 * cover curve pairing, feed rate against power and job size against a work area, and Emit turns
 * that list into the outputs. Four menu flags switch individual checks on or off. Toggling a flag
 * records undo and triggers a new solve, and Write and Read store the flags in the saved file.
 * Only error-level issues make the job invalid; warnings are reported but still pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Grasshopper component with no persistent geometry state; the only instance fields are the
    /// four option flags below.
    /// </summary>
    public class ValidateHotwireJobComponent : GH_Component
    {
        /// <summary>
        /// Used only when the tolerance input is zero or negative and there is no active Rhino
        /// document to supply its absolute tolerance.
        /// </summary>
        private const double DefaultTolerance = 0.01;
        private const double DefaultFeedRateMmPerMin = 1000.0;
        private const int DefaultSamples = 200;

        /// <summary>
        /// These defaults apply to a freshly placed component; Read overwrites them only for keys
        /// present in the saved file.
        /// </summary>
        private bool m_requirePairedCurves = false;
        private bool m_checkPowerLimit = true;
        private bool m_checkWorkEnvelope = true;
        private bool m_warnClosedCurves = false;

        public ValidateHotwireJobComponent()
            : base(
                "Validate Hotwire Job",
                "ValidateHW",
                "Checks 2D and 4-axis hotwire curves, feed/power assumptions, curve pairing, sampling, and optional work-envelope fit.",
                "TordeTro",
                "Hotwire")
        { }

        /// <summary>
        /// Places the component in the secondary group of its toolbar tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Registration order fixes the indices 0 to 9 that SolveInstance reads with GetData, so
        /// inserting or reordering parameters here requires matching changes there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter(
                "Left/2D Curves",
                "L",
                "2D hotwire curves or left-side curves for 4-axis cutting.",
                GH_ParamAccess.list);

            p.AddCurveParameter(
                "Right Curves",
                "R",
                "Optional right-side curves for 4-axis cutting.",
                GH_ParamAccess.list);
            // Right curves are optional; leaving them empty keeps the job in 2D mode, because
            // four-axis checks only run when at least one right curve is supplied.
            p[1].Optional = true;

            p.AddNumberParameter(
                "Feed Rate",
                "F",
                "Planned feed rate in mm/min.",
                GH_ParamAccess.item,
                DefaultFeedRateMmPerMin);

            p.AddNumberParameter(
                "Available Power",
                "P",
                "Optional available heated power in W. Use 0 to skip power limit check.",
                GH_ParamAccess.item,
                0.0);
            // Power and energy default to 0, which disables the power check unless both are given
            // as positive values.
            p[3].Optional = true;

            p.AddNumberParameter(
                "Energy per mm",
                "E",
                "Optional material energy requirement in J/mm. Use 0 to skip power limit check.",
                GH_ParamAccess.item,
                0.0);
            p[4].Optional = true;

            // A work area value of 0, or any value at or below 0, skips the fit check for that
            // axis only.
            p.AddNumberParameter(
                "Work Area X",
                "WX",
                "Optional work area X. Use 0 to skip X fit check.",
                GH_ParamAccess.item,
                0.0);
            p[5].Optional = true;

            p.AddNumberParameter(
                "Work Area Y",
                "WY",
                "Optional work area Y. Use 0 to skip Y fit check.",
                GH_ParamAccess.item,
                0.0);
            p[6].Optional = true;

            p.AddNumberParameter(
                "Work Area Z",
                "WZ",
                "Optional work area Z. Use 0 to skip Z fit check.",
                GH_ParamAccess.item,
                0.0);
            p[7].Optional = true;

            p.AddIntegerParameter(
                "Samples",
                "N",
                "Sample count for 4-axis synchronization validation.",
                GH_ParamAccess.item,
                DefaultSamples);
            p[8].Optional = true;

            // The default of 0 falls through to the document tolerance at solve time rather than
            // being used as a literal zero tolerance.
            p.AddNumberParameter(
                "Tolerance",
                "Tol",
                "Validation tolerance. Values <= 0 use the Rhino document tolerance.",
                GH_ParamAccess.item,
                0.0);
            p[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indices 0 to 5 here must match the SetData calls in Emit.
            p.AddBooleanParameter(
                "Valid",
                "V",
                "True when no error-level issues were found.",
                GH_ParamAccess.item);

            p.AddTextParameter(
                "Issues",
                "I",
                "Validation issues and warnings.",
                GH_ParamAccess.list);

            p.AddBoxParameter(
                "Bounds",
                "B",
                "3D bounds of valid hotwire curves.",
                GH_ParamAccess.item);

            p.AddIntegerParameter(
                "Pair Count",
                "Pairs",
                "Validated 4-axis pair count, or 0 for 2D-only jobs.",
                GH_ParamAccess.item);

            p.AddNumberParameter(
                "Power Limited Feed",
                "PF",
                "Maximum feed allowed by available power and energy/mm, if supplied.",
                GH_ParamAccess.item);

            p.AddTextParameter(
                "Summary",
                "S",
                "Readable hotwire validation summary.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads the inputs, runs every check into one issue list, then hands everything to Emit so
        /// that all outputs are set in one place.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var leftCurves = new List<Curve>();
            var rightCurves = new List<Curve>();
            double feedRate = DefaultFeedRateMmPerMin;
            double availablePower = 0;
            double energyPerMm = 0;
            double workX = 0;
            double workY = 0;
            double workZ = 0;
            int samples = DefaultSamples;
            double tolerance = 0;

            // Without left curves or a feed rate the method returns before Emit, so no outputs are
            // set on that run.
            if (!DA.GetDataList(0, leftCurves)) return;
            DA.GetDataList(1, rightCurves);
            if (!DA.GetData(2, ref feedRate)) return;
            DA.GetData(3, ref availablePower);
            DA.GetData(4, ref energyPerMm);
            DA.GetData(5, ref workX);
            DA.GetData(6, ref workY);
            DA.GetData(7, ref workZ);
            DA.GetData(8, ref samples);
            DA.GetData(9, ref tolerance);

            // Example: Tol = 0 in a document with 0.001 absolute tolerance gives 0.001; with no
            // active document it gives 0.01.
            if (tolerance <= 0)
            {
                tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? DefaultTolerance;
            }

            var issues = new List<Issue>();
            // Invalid or null curves are dropped from the returned lists, but short and closed
            // curves are kept and only counted.
            List<Curve> left = ValidateCurveList(leftCurves, "left/2D", tolerance, issues, out int leftInvalid, out int leftShort, out int leftClosed);
            List<Curve> right = ValidateCurveList(rightCurves, "right", tolerance, issues, out int rightInvalid, out int rightShort, out int rightClosed);

            // Because right holds only a subset of rightCurves, this is true exactly when any
            // right curve was supplied, even if none of them is valid.
            bool supportsFourAxis = rightCurves.Count > 0 || right.Count > 0;
            if (leftCurves.Count == 0)
            {
                issues.Add(Error("No left/2D curves were supplied."));
            }

            // Kept separate from the empty-input check so that an empty list and an all-invalid
            // list give different messages.
            if (left.Count == 0 && leftCurves.Count > 0)
            {
                issues.Add(Error("No valid left/2D hotwire curves were found."));
            }

            // Supplying right curves that are all invalid is an error rather than a silent
            // fallback to 2D.
            if (supportsFourAxis && right.Count == 0)
            {
                issues.Add(Error("Right curves were supplied, but none are valid."));
            }

            if (feedRate <= 0)
            {
                issues.Add(Error("Feed rate must be greater than zero."));
            }

            // Samples is only range-checked here and echoed in the summary; no sampling is done in
            // this component.
            if (samples < 2)
            {
                issues.Add(Error("Samples must be at least 2 for 4-axis synchronization."));
            }

            // Closed curves are counted whether or not this flag is set; the flag only controls
            // the warning.
            if (m_warnClosedCurves && leftClosed + rightClosed > 0)
            {
                issues.Add(Warning($"{leftClosed + rightClosed} closed curve(s) found. Hotwire paths are often open profiles; confirm closed loops are intentional."));
            }

            int pairCount = 0;
            if (supportsFourAxis)
            {
                // Curves pair by list index, so extra curves on the longer side are ignored. For
                // example, 5 left and 3 right valid curves give 3 pairs.
                pairCount = Math.Min(left.Count, right.Count);
                // The Require Paired Curves flag decides whether a count mismatch is an error,
                // which makes Valid false, or only a warning.
                if (m_requirePairedCurves && left.Count != right.Count)
                {
                    issues.Add(Error($"4-axis curve counts differ: left {left.Count}, right {right.Count}."));
                }
                else if (left.Count != right.Count)
                {
                    issues.Add(Warning($"4-axis curve counts differ: left {left.Count}, right {right.Count}. Only {pairCount} pair(s) will be used."));
                }

                ValidatePairs(left, right, pairCount, tolerance, issues);
            }

            double powerLimitedFeed = 0;
            // The limit is computed only when both values are positive. A result of 0 stays in
            // powerLimitedFeed when the check is skipped, and BuildSummary then reports the check
            // as Unchecked.
            if (m_checkPowerLimit && availablePower > 0 && energyPerMm > 0)
            {
                powerLimitedFeed = HotwireElectricalModel.ComputePowerLimitedFeedMmPerMin(availablePower, energyPerMm);
                if (feedRate > powerLimitedFeed)
                {
                    issues.Add(Warning($"Feed rate {feedRate:0.###} exceeds power-limited feed {powerLimitedFeed:0.###}."));
                }
            }
            else if (m_checkPowerLimit && (availablePower > 0 || energyPerMm > 0))
            {
                issues.Add(Warning("Power limit check needs both Available Power and Energy per mm."));
            }

            // Bounds cover only the valid curves from both sides, including any unpaired extras
            // beyond pairCount.
            BoundingBox bounds = ComputeBounds(left.Concat(right));
            ValidateEnvelope(bounds, workX, workY, workZ, issues);

            Emit(DA, issues, bounds, leftCurves.Count, rightCurves.Count, left.Count, right.Count, leftInvalid + rightInvalid, leftShort + rightShort, pairCount, feedRate, powerLimitedFeed, availablePower, energyPerMm, samples, tolerance);
        }

        /// <summary>
        /// Each menu item shows a check mark from the current flag value and calls its toggle
        /// handler when clicked.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            var itemRequire = Menu_AppendItem(menu, "Require Paired Curves", ToggleRequirePairedCurves, true, m_requirePairedCurves);
            itemRequire.ToolTipText = "Treat mismatched left/right curve counts as errors.";

            var itemPower = Menu_AppendItem(menu, "Check Power Limit", ToggleCheckPowerLimit, true, m_checkPowerLimit);
            itemPower.ToolTipText = "Compare feed rate against available power and energy/mm.";

            var itemEnvelope = Menu_AppendItem(menu, "Check Work Envelope", ToggleCheckWorkEnvelope, true, m_checkWorkEnvelope);
            itemEnvelope.ToolTipText = "Check XYZ bounds against supplied work area values.";

            var itemClosed = Menu_AppendItem(menu, "Warn Closed Curves", ToggleWarnClosedCurves, true, m_warnClosedCurves);
            itemClosed.ToolTipText = "Warn when closed hotwire curves are present.";
        }

        private void ToggleRequirePairedCurves(object sender, EventArgs e) => Toggle(ref m_requirePairedCurves, "Toggle Require Paired Curves");
        private void ToggleCheckPowerLimit(object sender, EventArgs e) => Toggle(ref m_checkPowerLimit, "Toggle Check Power Limit");
        private void ToggleCheckWorkEnvelope(object sender, EventArgs e) => Toggle(ref m_checkWorkEnvelope, "Toggle Check Work Envelope");
        private void ToggleWarnClosedCurves(object sender, EventArgs e) => Toggle(ref m_warnClosedCurves, "Toggle Warn Closed Curves");

        /// <summary>
        /// The undo event is recorded before the flip so that undo restores the previous value.
        /// ExpireSolution(true) then re-runs the solve so the new setting takes effect at once.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// The key strings here must match those in Read, or saved settings will not round-trip.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("RequirePairedCurves", m_requirePairedCurves);
            writer.SetBoolean("CheckPowerLimit", m_checkPowerLimit);
            writer.SetBoolean("CheckWorkEnvelope", m_checkWorkEnvelope);
            writer.SetBoolean("WarnClosedCurves", m_warnClosedCurves);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each key is read only if present, so files saved without a key keep that flag's
            // field default.
            if (reader.ItemExists("RequirePairedCurves")) m_requirePairedCurves = reader.GetBoolean("RequirePairedCurves");
            if (reader.ItemExists("CheckPowerLimit")) m_checkPowerLimit = reader.GetBoolean("CheckPowerLimit");
            if (reader.ItemExists("CheckWorkEnvelope")) m_checkWorkEnvelope = reader.GetBoolean("CheckWorkEnvelope");
            if (reader.ItemExists("WarnClosedCurves")) m_warnClosedCurves = reader.GetBoolean("WarnClosedCurves");
            return base.Read(reader);
        }

        /// <summary>
        /// Splits one input list into valid curves and counts of skipped, short and closed curves.
        /// It adds at most two warnings per list, labelled with the side name.
        /// </summary>
        private static List<Curve> ValidateCurveList(
            IReadOnlyList<Curve> curves,
            string label,
            double tolerance,
            List<Issue> issues,
            out int invalidCount,
            out int shortCount,
            out int closedCount)
        {
            var valid = new List<Curve>();
            invalidCount = 0;
            shortCount = 0;
            closedCount = 0;

            foreach (Curve curve in curves)
            {
                // A curve that fails this test is skipped before the closed and length checks, so
                // it is never counted as short or closed.
                if (curve == null || !curve.IsValid)
                {
                    invalidCount++;
                    continue;
                }

                valid.Add(curve);
                if (curve.IsClosed) closedCount++;
                // A curve with length at or below tolerance stays in the valid list and still
                // takes part in pairing and bounds.
                if (curve.GetLength() <= tolerance) shortCount++;
            }

            if (invalidCount > 0)
            {
                issues.Add(Warning($"{invalidCount} invalid {label} curve(s) will be skipped."));
            }

            if (shortCount > 0)
            {
                issues.Add(Warning($"{shortCount} {label} curve(s) are at or below tolerance length."));
            }

            return valid;
        }

        /// <summary>
        /// Compares the first pairCount curves of each list index by index. Per-pair problems are
        /// counted, and at most one warning is added per kind of problem.
        /// </summary>
        private static void ValidatePairs(IReadOnlyList<Curve> left, IReadOnlyList<Curve> right, int pairCount, double tolerance, List<Issue> issues)
        {
            int openClosedMismatch = 0;
            int lengthMismatch = 0;

            for (int i = 0; i < pairCount; i++)
            {
                if (left[i].IsClosed != right[i].IsClosed)
                {
                    openClosedMismatch++;
                }

                double leftLength = left[i].GetLength();
                double rightLength = right[i].GetLength();
                // The maxLength > tolerance guard avoids dividing by zero when both curves are
                // degenerate.
                double maxLength = Math.Max(leftLength, rightLength);
                // Relative difference against the longer curve. For example, 100 and 70 give
                // 30/100 = 0.3, which is over 0.25 and counts as a mismatch, while 100 and 80 give
                // 0.2 and pass.
                if (maxLength > tolerance && Math.Abs(leftLength - rightLength) / maxLength > 0.25)
                {
                    lengthMismatch++;
                }
            }

            if (openClosedMismatch > 0)
            {
                issues.Add(Warning($"{openClosedMismatch} 4-axis pair(s) have mismatched open/closed state."));
            }

            if (lengthMismatch > 0)
            {
                issues.Add(Warning($"{lengthMismatch} 4-axis pair(s) differ in length by more than 25%; synchronized motion may distort the cut."));
            }
        }

        /// <summary>
        /// Checks only the job's extent on each axis, not where the job sits. An empty or invalid
        /// bounds box, such as when there are no valid curves, skips every axis check.
        /// </summary>
        private void ValidateEnvelope(BoundingBox bounds, double workX, double workY, double workZ, List<Issue> issues)
        {
            if (!m_checkWorkEnvelope || !bounds.IsValid) return;

            double sizeX = bounds.Max.X - bounds.Min.X;
            double sizeY = bounds.Max.Y - bounds.Min.Y;
            double sizeZ = bounds.Max.Z - bounds.Min.Z;

            // Each axis is independent, so a job can fail X while passing Y and Z; every failure
            // is an error.
            if (workX > 0 && sizeX > workX) issues.Add(Error($"Job X size {sizeX:0.###} exceeds work area X {workX:0.###}."));
            if (workY > 0 && sizeY > workY) issues.Add(Error($"Job Y size {sizeY:0.###} exceeds work area Y {workY:0.###}."));
            if (workZ > 0 && sizeZ > workZ) issues.Add(Error($"Job Z size {sizeZ:0.###} exceeds work area Z {workZ:0.###}."));
        }

        /// <summary>
        /// Counts issues by level, sets the component balloon message, and writes all six outputs
        /// in registration order.
        /// </summary>
        private void Emit(
            IGH_DataAccess DA,
            IReadOnlyList<Issue> issues,
            BoundingBox bounds,
            int suppliedLeft,
            int suppliedRight,
            int validLeft,
            int validRight,
            int invalidCount,
            int shortCount,
            int pairCount,
            double feedRate,
            double powerLimitedFeed,
            double availablePower,
            double energyPerMm,
            int samples,
            double tolerance)
        {
            int errorCount = issues.Count(issue => issue.Level == IssueLevel.Error);
            int warningCount = issues.Count(issue => issue.Level == IssueLevel.Warning);
            bool isValid = errorCount == 0;

            // The balloon shows only the most severe level found, while the full list goes to the
            // Issues output.
            if (errorCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Hotwire validation found {errorCount} error(s).");
            else if (warningCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Hotwire validation found {warningCount} warning(s).");
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Hotwire validation passed.");

            // Level prints through the enum name, giving "Error:" or "Warning:" prefixes; an empty
            // list gets one OK line so the output is never empty.
            var messageLines = issues.Select(issue => $"{issue.Level}: {issue.Message}").ToList();
            if (messageLines.Count == 0)
            {
                messageLines.Add("OK: No issues found.");
            }

            DA.SetData(0, isValid);
            DA.SetDataList(1, messageLines);
            // When there is no valid geometry, Box.Unset is output instead of a box built from
            // invalid bounds.
            DA.SetData(2, bounds.IsValid ? new Box(bounds) : Box.Unset);
            DA.SetData(3, pairCount);
            DA.SetData(4, powerLimitedFeed);
            DA.SetData(5, BuildSummary(suppliedLeft, suppliedRight, validLeft, validRight, invalidCount, shortCount, pairCount, bounds, feedRate, powerLimitedFeed, availablePower, energyPerMm, samples, tolerance, errorCount, warningCount));
        }

        /// <summary>
        /// The first valid box seeds the result, so BoundingBox.Empty never takes part in a union.
        /// Curves whose own box is invalid are skipped.
        /// </summary>
        private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
        {
            bool hasAny = false;
            BoundingBox bounds = BoundingBox.Empty;

            foreach (Curve curve in curves)
            {
                // Passing true requests an accurate box that fits the curve itself.
                BoundingBox candidate = curve.GetBoundingBox(true);
                if (!candidate.IsValid) continue;

                if (!hasAny)
                {
                    bounds = candidate;
                    hasAny = true;
                }
                else
                {
                    bounds.Union(candidate);
                }
            }

            // If no curve contributed, Empty is returned, which ValidateEnvelope, Emit and
            // BuildSummary all treat as unset through IsValid.
            return hasAny ? bounds : BoundingBox.Empty;
        }

        private static string BuildSummary(
            int suppliedLeft,
            int suppliedRight,
            int validLeft,
            int validRight,
            int invalidCount,
            int shortCount,
            int pairCount,
            BoundingBox bounds,
            double feedRate,
            double powerLimitedFeed,
            double availablePower,
            double energyPerMm,
            int samples,
            double tolerance,
            int errors,
            int warnings)
        {
            // Uses the same rule as Emit: any error gives Invalid, otherwise any warning gives
            // "Valid with warnings".
            string status = errors > 0 ? "Invalid" : warnings > 0 ? "Valid with warnings" : "Valid";
            string boundsText = bounds.IsValid
                ? $"{bounds.Max.X - bounds.Min.X:0.###} x {bounds.Max.Y - bounds.Min.Y:0.###} x {bounds.Max.Z - bounds.Min.Z:0.###}"
                : "Unset";
            // Any non-positive value, including the 0 left when the power check is skipped, shows
            // as Unchecked.
            string powerText = powerLimitedFeed > 0
                ? $"{powerLimitedFeed:0.###} mm/min from {availablePower:0.###} W / {energyPerMm:0.###} J/mm"
                : "Unchecked";

            // Invalid and short counts are the sums over both sides, so the summary does not show
            // how they split between left and right.
            return $"Status: {status}\n" +
                   $"Left/2D Curves: {validLeft} valid / {suppliedLeft} supplied\n" +
                   $"Right Curves: {validRight} valid / {suppliedRight} supplied\n" +
                   $"Pair Count: {pairCount}\n" +
                   $"Invalid Skipped: {invalidCount}\n" +
                   $"Short Curves: {shortCount}\n" +
                   $"Job Size XYZ: {boundsText}\n" +
                   $"Feed Rate: {feedRate:0.###}\n" +
                   $"Power-Limited Feed: {powerText}\n" +
                   $"Samples: {samples}\n" +
                   $"Tolerance: {tolerance:0.###}\n" +
                   $"Errors: {errors}\n" +
                   $"Warnings: {warnings}";
        }

        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        /// <summary>
        /// Immutable pair of severity and message that collects results from every check until Emit
        /// formats them.
        /// </summary>
        private readonly struct Issue
        {
            public Issue(IssueLevel level, string message)
            {
                Level = level;
                Message = message;
            }

            public IssueLevel Level { get; }
            public string Message { get; }
        }

        /// <summary>
        /// Member names appear verbatim in the Issues output through string interpolation, so
        /// renaming them changes the text users see.
        /// </summary>
        private enum IssueLevel
        {
            Error,
            Warning
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it breaks loading of
        /// existing definitions that use this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E4E1D715-D7CD-4649-A3D7-D41108E1BE0A");
        /// <summary>
        /// A null icon makes Grasshopper fall back to its default component icon.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => null;
    }
}
