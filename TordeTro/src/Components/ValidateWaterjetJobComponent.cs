/*
 * Checks a list of Grasshopper curves and an optional connected stream-settings object before a
 * waterjet job is run, and reports a pass flag, issue text, XY bounds, closed/open counts and a
 * multi-line summary. SolveInstance first tallies each curve: its validity, length, closed state
 * and per-curve WJ_Quality user-dictionary value. It then appends Issue records through the
 * stream, tab and envelope checks in turn, and Emit turns the collected issues into outputs and a
 * runtime message. Four context-menu flags held in fields switch checks on or off; they flip with
 * undo support and persist through Write and Read. Only error-level issues make the job invalid,
 * while warnings leave Valid true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Collections;
using Rhino.Geometry;
using WF = System.Windows.Forms;

namespace TordeTro.Components
{
    /// <summary>
    /// Validation only inspects its inputs; nothing here modifies the curves, their user
    /// dictionaries or the stream settings.
    /// </summary>
    public class ValidateWaterjetJobComponent : GH_Component
    {
        /// <summary>
        /// Both open-path flags default to off, so open curves pass silently unless one of them is
        /// enabled from the menu.
        /// </summary>
        private bool m_warnOpenPaths = false;
        private bool m_requireClosedPaths = false;
        /// <summary>
        /// On by default, but the envelope test still does nothing unless a work area value above
        /// zero is supplied for at least one axis.
        /// </summary>
        private bool m_checkWorkEnvelope = true;
        /// <summary>
        /// Gates only the error for out-of-range quality values; tagged curves are counted for the
        /// summary whether or not this is on.
        /// </summary>
        private bool m_checkQualityMetadata = true;

        public ValidateWaterjetJobComponent()
            : base("Validate Waterjet Job", "ValidateWJ",
                "Checks waterjet curves, stream settings, pierce/kerf/taper/tab parameters, quality metadata, and optional work-envelope fit.",
                "TordeTro", "Waterjet") { }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("69E8C903-302B-46D4-A3D9-C55230B47614");
        protected override Bitmap Icon => null;

        /// <summary>
        /// Inputs 0 to 4 are read by index in SolveInstance, so reordering them here must be
        /// matched there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Waterjet cut curves to validate.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Waterjet Stream", "WS", "Optional waterjet stream to validate against.", GH_ParamAccess.item);
            p[1].Optional = true;
            p.AddNumberParameter("Work Area X", "WX", "Optional machine work area X. Use 0 to skip X/Y fit check.", GH_ParamAccess.item, 0);
            p[2].Optional = true;
            p.AddNumberParameter("Work Area Y", "WY", "Optional machine work area Y. Use 0 to skip X/Y fit check.", GH_ParamAccess.item, 0);
            p[3].Optional = true;
            p.AddNumberParameter("Tolerance", "Tol", "Validation tolerance. Values <= 0 use the Rhino document tolerance.", GH_ParamAccess.item, 0);
        }

        /// <summary>
        /// Outputs 0 to 5 are set by index in Emit, so their order here and there must agree.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Valid", "V", "True when no error-level issues were found.", GH_ParamAccess.item);
            p.AddTextParameter("Issues", "I", "Validation issues and warnings.", GH_ParamAccess.list);
            p.AddRectangleParameter("Bounds", "B", "XY bounds of valid waterjet curves.", GH_ParamAccess.item);
            p.AddIntegerParameter("Closed Count", "Closed", "Number of valid closed curves.", GH_ParamAccess.item);
            p.AddIntegerParameter("Open Count", "Open", "Number of valid open curves.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable waterjet validation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            GH_GCodeSettings settings = null;
            double workAreaX = 0;
            double workAreaY = 0;
            double tolerance = 0;

            // Without curve data the method returns before any output is set, so downstream
            // components receive nothing at all.
            if (!DA.GetDataList(0, curves)) return;
            // Unconnected optional inputs keep their initial values: null settings skip the stream
            // checks, and zero work-area values skip the envelope test.
            DA.GetData(1, ref settings);
            DA.GetData(2, ref workAreaX);
            DA.GetData(3, ref workAreaY);
            DA.GetData(4, ref tolerance);

            // A tolerance of zero or below falls back to the active document's absolute tolerance,
            // or to 0.01 when no document is active.
            if (tolerance <= 0)
            {
                tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            }

            // These lists are created once per solve and passed to the helpers, which append to
            // issues in place.
            var issues = new List<Issue>();
            var validCurves = new List<Curve>();

            int invalidCount = 0;
            int closedCount = 0;
            int openCount = 0;
            int tooShortCount = 0;
            int qualityTaggedCount = 0;
            int invalidQualityCount = 0;
            double totalLength = 0;

            // Null or invalid curves are counted and then excluded from every later measure: total
            // length, closed/open counts, quality tags and bounds.
            foreach (var curve in curves)
            {
                if (curve == null || !curve.IsValid)
                {
                    invalidCount++;
                    continue;
                }

                validCurves.Add(curve);
                totalLength += curve.GetLength();

                if (curve.IsClosed) closedCount++;
                else openCount++;

                // A curve whose length equals the tolerance still counts as too short; with
                // tolerance 0.01, a 0.01-long segment is flagged. It stays in validCurves and
                // still contributes to the bounds.
                if (curve.GetLength() <= tolerance)
                {
                    tooShortCount++;
                }

                // A tag value of 0 or 6 counts both as tagged and as invalid; a tag that cannot be
                // read as a number counts as neither.
                if (TryReadQuality(curve, out int quality))
                {
                    qualityTaggedCount++;
                    if (quality < 1 || quality > 5)
                    {
                        invalidQualityCount++;
                    }
                }
            }

            // This error and the no-valid-curves error below cannot both appear, since the second
            // needs at least one supplied curve.
            if (curves.Count == 0)
            {
                issues.Add(Error("No waterjet curves were supplied."));
            }

            if (invalidCount > 0)
            {
                issues.Add(Warning(invalidCount + " invalid curve(s) will be skipped."));
            }

            if (validCurves.Count == 0 && curves.Count > 0)
            {
                issues.Add(Error("No valid waterjet curves were found."));
            }

            if (tooShortCount > 0)
            {
                issues.Add(Warning(tooShortCount + " curve(s) are at or below tolerance length."));
            }

            // Require Closed Paths takes precedence: when both open-path flags are on, open curves
            // produce only this error, not the warning as well.
            if (m_requireClosedPaths && openCount > 0)
            {
                issues.Add(Error(openCount + " open curve(s) found, but Require Closed Paths is enabled."));
            }
            else if (m_warnOpenPaths && openCount > 0)
            {
                issues.Add(Warning(openCount + " open curve(s) found. This may be intentional, but closed contours are typical for waterjet part profiles."));
            }

            if (m_checkQualityMetadata && invalidQualityCount > 0)
            {
                issues.Add(Error(invalidQualityCount + " curve(s) have WJ_Quality metadata outside the supported 1..5 range."));
            }

            // Stream issues follow the curve issues because the output keeps the order in which
            // checks append. ValidateStream returns null when settings are absent or of another
            // type, and later steps treat null as no stream.
            var waterjet = ValidateStream(settings != null ? settings.Value : null, issues);
            ValidateTabsAgainstCurves(waterjet, closedCount, issues);

            // Bounds come only from valid curves, and the same box feeds both the envelope test
            // and the Bounds output.
            var bounds = ComputeBounds(validCurves);
            ValidateEnvelope(bounds, workAreaX, workAreaY, issues);

            Emit(DA,
                issues,
                bounds,
                curves.Count,
                validCurves.Count,
                closedCount,
                openCount,
                invalidCount,
                qualityTaggedCount,
                totalLength,
                waterjet,
                workAreaX,
                workAreaY);
        }

        protected override void AppendAdditionalComponentMenuItems(WF.ToolStripDropDown menu)
        {
            // Each menu item shows its flag's current value as a check mark and calls the matching
            // toggle handler when clicked.
            Menu_AppendItem(menu, "Warn Open Paths", ToggleWarnOpenPaths, true, m_warnOpenPaths)
                .ToolTipText = "Warn when open paths are present.";

            Menu_AppendItem(menu, "Require Closed Paths", ToggleRequireClosedPaths, true, m_requireClosedPaths)
                .ToolTipText = "Treat open paths as errors.";

            Menu_AppendItem(menu, "Check Work Envelope", ToggleCheckWorkEnvelope, true, m_checkWorkEnvelope)
                .ToolTipText = "Check XY bounds against supplied work area values.";

            Menu_AppendItem(menu, "Check Quality Metadata", ToggleCheckQualityMetadata, true, m_checkQualityMetadata)
                .ToolTipText = "Validate per-curve WJ_Quality metadata.";
        }

        private void ToggleWarnOpenPaths(object sender, EventArgs e) => Toggle(ref m_warnOpenPaths, "Toggle Warn Open Paths");
        private void ToggleRequireClosedPaths(object sender, EventArgs e) => Toggle(ref m_requireClosedPaths, "Toggle Require Closed Paths");
        private void ToggleCheckWorkEnvelope(object sender, EventArgs e) => Toggle(ref m_checkWorkEnvelope, "Toggle Check Work Envelope");
        private void ToggleCheckQualityMetadata(object sender, EventArgs e) => Toggle(ref m_checkQualityMetadata, "Toggle Check Quality Metadata");

        /// <summary>
        /// The undo record is taken before the flip, so undoing restores the prior value;
        /// ExpireSolution(true) reruns the solve so the outputs reflect the new setting at once.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flags are stored under fixed key names that Read looks up; renaming a key would drop the
        /// saved setting for existing documents.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("WarnOpenPaths", m_warnOpenPaths);
            writer.SetBoolean("RequireClosedPaths", m_requireClosedPaths);
            writer.SetBoolean("CheckWorkEnvelope", m_checkWorkEnvelope);
            writer.SetBoolean("CheckQualityMetadata", m_checkQualityMetadata);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // A missing key leaves the field at its initializer value, so documents saved without
            // these entries load with the defaults.
            if (reader.ItemExists("WarnOpenPaths")) m_warnOpenPaths = reader.GetBoolean("WarnOpenPaths");
            if (reader.ItemExists("RequireClosedPaths")) m_requireClosedPaths = reader.GetBoolean("RequireClosedPaths");
            if (reader.ItemExists("CheckWorkEnvelope")) m_checkWorkEnvelope = reader.GetBoolean("CheckWorkEnvelope");
            if (reader.ItemExists("CheckQualityMetadata")) m_checkQualityMetadata = reader.GetBoolean("CheckQualityMetadata");
            return base.Read(reader);
        }

        /// <summary>
        /// Checks fields of the connected stream and returns it typed as WaterjetGCodeSettings for
        /// the tab check and summary, or null when nothing usable is connected. A stream of another
        /// settings type yields a single error and skips every field check. The checks never stop
        /// early, so one stream can add several issues.
        /// </summary>
        private static WaterjetGCodeSettings ValidateStream(BaseGCodeSettings settings, List<Issue> issues)
        {
            if (settings == null)
            {
                return null;
            }

            if (!(settings is WaterjetGCodeSettings waterjet))
            {
                issues.Add(Error("Connected stream is " + settings.GetType().Name + ", not WaterjetGCodeSettings."));
                return null;
            }

            if (waterjet.FeedRate <= 0)
            {
                issues.Add(Error("Waterjet feed rate must be greater than zero."));
            }

            // Low pressure and negative safe height are only warnings and do not fail the job,
            // unlike the feed, command, quality and pierce checks.
            if (waterjet.WaterPressure <= 0)
            {
                issues.Add(Warning("Water pressure is zero or below."));
            }

            if (waterjet.SafeHeight < 0)
            {
                issues.Add(Warning("Safe height is negative. Confirm this matches the machine coordinate convention."));
            }

            if (string.IsNullOrWhiteSpace(waterjet.JetOnCommand))
            {
                issues.Add(Error("Jet-on command is empty."));
            }

            if (string.IsNullOrWhiteSpace(waterjet.JetOffCommand))
            {
                issues.Add(Error("Jet-off command is empty."));
            }

            if (waterjet.DefaultQuality < 1 || waterjet.DefaultQuality > 5)
            {
                issues.Add(Error("Default quality must be between 1 and 5."));
            }

            if (waterjet.PierceDwellSeconds < 0)
            {
                issues.Add(Error("Pierce dwell cannot be negative."));
            }

            // Tap count and timings are checked only when tap piercing is selected; other pierce
            // types ignore these fields.
            if (waterjet.PierceType == WaterjetPierceType.Tap)
            {
                if (waterjet.PierceTapCount <= 0)
                {
                    issues.Add(Error("Tap pierce count must be greater than zero."));
                }

                if (waterjet.PierceTapOnMillis <= 0)
                {
                    issues.Add(Error("Tap pierce on-time must be greater than zero."));
                }

                if (waterjet.PierceTapOffMillis < 0)
                {
                    issues.Add(Error("Tap pierce off-time cannot be negative."));
                }
            }

            // Kerf width is evaluated at the stream's own feed rate; KerfWidthAtFeed shows how the
            // width can resolve to zero.
            if (waterjet.EnableKerfCompensation)
            {
                double kerf = KerfWidthAtFeed(waterjet, waterjet.FeedRate);
                if (kerf <= 0)
                {
                    issues.Add(Error("Kerf compensation is enabled but kerf width resolves to zero or below."));
                }

                if (waterjet.KerfSide == KerfCompSide.Center)
                {
                    issues.Add(Warning("Kerf compensation is enabled but Kerf Side is Center, so no side offset will be applied."));
                }
            }

            if (waterjet.EnableTaperCompensation)
            {
                if (waterjet.TaperMinRadius <= 0)
                {
                    issues.Add(Error("Taper minimum radius must be greater than zero."));
                }

                // The accepted scale range is above 0 up to and including 1: 1.0 passes, while 0
                // and 1.2 fail.
                if (waterjet.TaperMinScale <= 0 || waterjet.TaperMinScale > 1.0)
                {
                    issues.Add(Error("Taper minimum scale must be greater than 0 and no more than 1."));
                }
            }

            if (waterjet.EnableAutoTabs)
            {
                if (waterjet.TabInterval <= 0)
                {
                    issues.Add(Error("Tab interval must be greater than zero."));
                }

                if (waterjet.TabLength <= 0)
                {
                    issues.Add(Error("Tab length must be greater than zero."));
                }

                // Equal length and interval only warn; interval 50 with length 50 gives this
                // warning but no error. With interval 0 and a positive length, the interval error
                // and this warning both appear.
                if (waterjet.TabLength >= waterjet.TabInterval)
                {
                    issues.Add(Warning("Tab length is greater than or equal to tab interval."));
                }
            }

            return waterjet;
        }

        /// <summary>
        /// Auto tabs with no closed curves only warn. The check is skipped when there is no
        /// waterjet stream or auto tabs are off.
        /// </summary>
        private static void ValidateTabsAgainstCurves(WaterjetGCodeSettings waterjet, int closedCount, List<Issue> issues)
        {
            if (waterjet == null || !waterjet.EnableAutoTabs)
            {
                return;
            }

            if (closedCount == 0)
            {
                issues.Add(Warning("Auto tabs are enabled but no closed curves were supplied."));
            }
        }

        /// <summary>
        /// Compares the job's XY extent, not its position, with the work area, so a 500-wide job
        /// spanning X 2800 to 3300 passes a 3000 work area. Each axis is tested separately and
        /// skipped when its limit is zero or below; a size equal to the limit passes.
        /// </summary>
        private void ValidateEnvelope(BoundingBox bounds, double workAreaX, double workAreaY, List<Issue> issues)
        {
            if (!m_checkWorkEnvelope || !bounds.IsValid)
            {
                return;
            }

            double width = bounds.Max.X - bounds.Min.X;
            double height = bounds.Max.Y - bounds.Min.Y;

            if (workAreaX > 0 && width > workAreaX)
            {
                issues.Add(Error("Job width " + width.ToString("0.###") + " exceeds work area X " + workAreaX.ToString("0.###") + "."));
            }

            if (workAreaY > 0 && height > workAreaY)
            {
                issues.Add(Error("Job height " + height.ToString("0.###") + " exceeds work area Y " + workAreaY.ToString("0.###") + "."));
            }
        }

        /// <summary>
        /// Reads the WJ_Quality user-dictionary entry as an int, accepting an int, a double
        /// (rounded) or integer text. Any other type, a missing key or an exception while reading
        /// gives false with quality left at 0.
        /// </summary>
        private static bool TryReadQuality(Curve curve, out int quality)
        {
            quality = 0;

            try
            {
                ArchivableDictionary dict = curve.UserDictionary;
                if (dict == null || !dict.ContainsKey("WJ_Quality"))
                {
                    return false;
                }

                object raw = dict["WJ_Quality"];
                if (raw is int i)
                {
                    quality = i;
                    return true;
                }

                if (raw is double d)
                {
                    // Math.Round rounds half to even by default, so 4.6 gives 5 but 2.5 gives 2.
                    quality = (int)Math.Round(d);
                    return true;
                }

                if (raw is string s && int.TryParse(s, out int parsed))
                {
                    quality = parsed;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Kerf width is KerfA + KerfB * feed^KerfExp, with a negative feed treated as 0 and a
        /// negative result clamped to 0. For example, KerfA 0.5, KerfB 0.01, KerfExp 1 and feed 100
        /// give 0.5 + 1.0 = 1.5.
        /// </summary>
        private static double KerfWidthAtFeed(WaterjetGCodeSettings settings, double feed)
        {
            return Math.Max(0, settings.KerfA + settings.KerfB * Math.Pow(Math.Max(0, feed), settings.KerfExp));
        }

        /// <summary>
        /// Counts errors and warnings, picks the single runtime message, and writes all six
        /// outputs. Valid depends only on the error count, and the summary receives both counts.
        /// </summary>
        private void Emit(
            IGH_DataAccess DA,
            IReadOnlyList<Issue> issues,
            BoundingBox bounds,
            int suppliedCount,
            int validCount,
            int closedCount,
            int openCount,
            int invalidCount,
            int qualityTaggedCount,
            double totalLength,
            WaterjetGCodeSettings waterjet,
            double workAreaX,
            double workAreaY)
        {
            int errors = issues.Count(issue => issue.Level == IssueLevel.Error);
            int warnings = issues.Count(issue => issue.Level == IssueLevel.Warning);
            bool valid = errors == 0;

            // Only one runtime message is added per solve: errors take priority over warnings, and
            // a Blank-level message marks a clean pass.
            if (errors > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Waterjet validation found " + errors + " error(s).");
            }
            else if (warnings > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Waterjet validation found " + warnings + " warning(s).");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Waterjet validation passed.");
            }

            List<string> issueText = issues
                .Select(issue => issue.Level + ": " + issue.Message)
                .ToList();

            // A placeholder line keeps the Issues output non-empty when no checks fired.
            if (issueText.Count == 0)
            {
                issueText.Add("OK: No issues found.");
            }

            DA.SetData(0, valid);
            DA.SetDataList(1, issueText);
            DA.SetData(2, BuildBoundsRectangle(bounds));
            DA.SetData(3, closedCount);
            DA.SetData(4, openCount);
            DA.SetData(5, BuildSummary(
                suppliedCount,
                validCount,
                closedCount,
                openCount,
                invalidCount,
                qualityTaggedCount,
                totalLength,
                bounds,
                waterjet,
                workAreaX,
                workAreaY,
                errors,
                warnings));
        }

        /// <summary>
        /// Unions the accurate bounding boxes of the curves, skipping any invalid box, and returns
        /// BoundingBox.Empty when none contributed; callers detect that case through IsValid. The
        /// flag records whether a box has been seen yet, so the first valid box seeds the result
        /// and Empty never takes part in a union.
        /// </summary>
        private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
        {
            bool first = false;
            BoundingBox result = BoundingBox.Empty;

            foreach (var curve in curves)
            {
                BoundingBox bbox = curve.GetBoundingBox(true);
                if (!bbox.IsValid) continue;

                if (!first)
                {
                    result = bbox;
                    first = true;
                }
                else
                {
                    result.Union(bbox);
                }
            }

            return first ? result : BoundingBox.Empty;
        }

        /// <summary>
        /// Drops Z: the rectangle lies on the world XY plane and spans the box's X and Y ranges. An
        /// invalid box gives Rectangle3d.Unset.
        /// </summary>
        private static Rectangle3d BuildBoundsRectangle(BoundingBox bounds)
        {
            if (!bounds.IsValid)
            {
                return Rectangle3d.Unset;
            }

            return new Rectangle3d(
                Plane.WorldXY,
                new Interval(bounds.Min.X, bounds.Max.X),
                new Interval(bounds.Min.Y, bounds.Max.Y));
        }

        /// <summary>
        /// Builds a twelve-line text report from values already computed; it adds no checks of its
        /// own. Status uses the same rule as Emit: any error means Invalid, warnings alone mean
        /// Valid with warnings.
        /// </summary>
        private static string BuildSummary(
            int suppliedCount,
            int validCount,
            int closedCount,
            int openCount,
            int invalidCount,
            int qualityTaggedCount,
            double totalLength,
            BoundingBox bounds,
            WaterjetGCodeSettings waterjet,
            double workAreaX,
            double workAreaY,
            int errors,
            int warnings)
        {
            string status = errors > 0 ? "Invalid" : warnings > 0 ? "Valid with warnings" : "Valid";
            string boundsText = bounds.IsValid
                ? (bounds.Max.X - bounds.Min.X).ToString("0.###") + " x " + (bounds.Max.Y - bounds.Min.Y).ToString("0.###")
                : "Unset";

            // Each axis shows its value or "unchecked": X 3000 with Y 0 gives "3000 x unchecked",
            // and both zero gives "Unchecked". The text depends only on these inputs, not on the
            // Check Work Envelope flag.
            string workAreaText = workAreaX > 0 || workAreaY > 0
                ? (workAreaX > 0 ? workAreaX.ToString("0.###") : "unchecked") + " x " + (workAreaY > 0 ? workAreaY.ToString("0.###") : "unchecked")
                : "Unchecked";

            return "Status: " + status + "\n"
                + "Curves: " + validCount + " valid / " + suppliedCount + " supplied\n"
                + "Closed/Open: " + closedCount + " / " + openCount + "\n"
                + "Invalid Skipped: " + invalidCount + "\n"
                + "Quality Tagged: " + qualityTaggedCount + "\n"
                + "Total Length: " + totalLength.ToString("0.###") + "\n"
                + "Job Size XY: " + boundsText + "\n"
                + "Work Area XY: " + workAreaText + "\n"
                + "Stream: " + (waterjet == null ? "Unset" : "Q" + waterjet.DefaultQuality + ", " + waterjet.PierceType + ", P" + waterjet.WaterPressure.ToString("0.###")) + "\n"
                + "Kerf/Taper/Tabs: " + (waterjet == null ? "Unset" : OnOff(waterjet.EnableKerfCompensation) + " / " + OnOff(waterjet.EnableTaperCompensation) + " / " + OnOff(waterjet.EnableAutoTabs)) + "\n"
                + "Errors: " + errors + "\n"
                + "Warnings: " + warnings;
        }

        private static string OnOff(bool value) => value ? "On" : "Off";
        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        /// <summary>
        /// Immutable pair of severity and message collected by every check; Emit counts errors and
        /// warnings through Level.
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
        /// Emit writes each issue as its level name, a colon and the message, for example "Error:
        /// Jet-on command is empty."
        /// </summary>
        private enum IssueLevel
        {
            Error,
            Warning
        }
    }
}
