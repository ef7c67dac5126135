/*
 * Grasshopper component that checks a list of knife toolpath curves and an optional knife stream,
 * then reports a validity flag, an issue list, an XY bounds rectangle, closed/open counts and a
 * text summary. SolveInstance reads the inputs and tallies the curves. It collects Issue records
 * from the path checks, from ValidateStream and from ValidateEnvelope, and Emit turns them into
 * error and warning counts and writes every output. Four option flags are instance fields flipped
 * from the context menu; they are saved by Write, restored by Read, and each flip forces a fresh
 * solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using Color = System.Drawing.Color;

namespace TordeTro.Components
{
    public class ValidateKnifeJobComponent : GH_Component
    {
        /// <summary>
        /// Option flags set from the context menu and persisted with the document. When both path
        /// flags are on, m_requireClosedPaths wins and open paths become an error instead of a
        /// warning.
        /// </summary>
        private bool m_warnOpenPaths = false;
        private bool m_requireClosedPaths = false;
        private bool m_checkOscillationCommands = true;
        /// <summary>
        /// When false, ValidateEnvelope returns at once, so no fit error is raised even if work
        /// area values are supplied.
        /// </summary>
        private bool m_checkWorkEnvelope = true;

        public ValidateKnifeJobComponent()
          : base("Validate Knife Job", "ValidateKnife",
                 "Checks drag/tangential knife curves, stream settings, oscillation commands, rotary-axis settings, and optional work-envelope fit.",
                 "TordeTro", "Drag Knife")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "Knife toolpaths or prepared cut paths to validate.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Knife Stream", "KS",
                "Optional drag knife or tangential knife stream to validate against.", GH_ParamAccess.item);
            // Input indices matter: SolveInstance reads them as 0 through 4 in this registration
            // order.
            p[1].Optional = true;

            p.AddNumberParameter("Work Area X", "WX", "Optional machine work area X. Use 0 to skip X/Y fit check.", GH_ParamAccess.item, 0.0);
            p[2].Optional = true;

            p.AddNumberParameter("Work Area Y", "WY", "Optional machine work area Y. Use 0 to skip X/Y fit check.", GH_ParamAccess.item, 0.0);
            p[3].Optional = true;

            // The default of 0.0 falls into the "<= 0" branch in SolveInstance, so an unconnected
            // tolerance uses the document tolerance.
            p.AddNumberParameter("Tolerance", "Tol", "Validation tolerance. Values <= 0 use the Rhino document tolerance.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indices 0 through 5 must match the DA.SetData calls in Emit.
            p.AddBooleanParameter("Valid", "V", "True when no error-level issues were found.", GH_ParamAccess.item);
            p.AddTextParameter("Issues", "I", "Validation issues and warnings.", GH_ParamAccess.list);
            p.AddRectangleParameter("Bounds", "B", "XY bounds of valid knife paths.", GH_ParamAccess.item);
            p.AddIntegerParameter("Closed Count", "Closed", "Number of valid closed paths.", GH_ParamAccess.item);
            p.AddIntegerParameter("Open Count", "Open", "Number of valid open paths.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable knife validation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            GH_GCodeSettings streamGoo = null;
            double workAreaX = 0.0;
            double workAreaY = 0.0;
            double tol = 0.0;

            // If the path list cannot be retrieved, the method exits before any output is set.
            if (!DA.GetDataList(0, paths)) return;
            // The return values of the optional reads are ignored, so an unconnected input keeps
            // its zero default declared above.
            DA.GetData(1, ref streamGoo);
            DA.GetData(2, ref workAreaX);
            DA.GetData(3, ref workAreaY);
            DA.GetData(4, ref tol);

            if (tol <= 0.0)
            {
                // Falls back to 0.01 when there is no active Rhino document.
                tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            }

            var issues = new List<Issue>();
            int invalidCount = 0;
            int closedCount = 0;
            int openCount = 0;
            int shortCount = 0;
            double totalLength = 0.0;
            var validPaths = new List<Curve>();

            // Null or invalid curves are only counted. They never enter validPaths, so they add
            // nothing to the length, the closed/open counts or the bounds.
            foreach (var curve in paths)
            {
                if (curve == null || !curve.IsValid)
                {
                    invalidCount++;
                    continue;
                }

                validPaths.Add(curve);
                totalLength += curve.GetLength();

                if (curve.IsClosed) closedCount++;
                else openCount++;

                // A short curve still stays valid and counted. With tol 0.01, a curve of length
                // 0.005 adds one to shortCount and also to closedCount or openCount.
                if (curve.GetLength() <= tol)
                {
                    shortCount++;
                }
            }

            // This error is reached only when the retrieval succeeded but produced zero curves.
            if (paths.Count == 0)
            {
                issues.Add(Error("No knife paths were supplied."));
            }

            if (invalidCount > 0)
            {
                issues.Add(Warning($"{invalidCount} invalid path(s) will be skipped."));
            }

            // The paths.Count > 0 guard stops an empty input from also raising this second error
            // on top of the "none supplied" one.
            if (validPaths.Count == 0 && paths.Count > 0)
            {
                issues.Add(Error("No valid knife paths were found."));
            }

            if (shortCount > 0)
            {
                issues.Add(Warning($"{shortCount} path(s) are at or below tolerance length."));
            }

            if (m_requireClosedPaths && openCount > 0)
            {
                issues.Add(Error($"{openCount} open path(s) found, but Require Closed Paths is enabled."));
            }
            else if (m_warnOpenPaths && openCount > 0)
            {
                issues.Add(Warning($"{openCount} open path(s) found. This may be intentional for slits/scores, but check if closed outlines were expected."));
            }

            // With no stream connected this returns "Unspecified" and adds no issues.
            var streamType = ValidateStream(streamGoo?.Value, issues);

            var bounds = ComputeBounds(validPaths);
            // When no valid curve has valid bounds, bounds is Empty and ValidateEnvelope skips the
            // fit check.
            ValidateEnvelope(bounds, workAreaX, workAreaY, issues);

            Emit(DA, issues, bounds, paths.Count, validPaths.Count, closedCount, openCount, invalidCount, totalLength, streamType, workAreaX, workAreaY);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Each item's checked state mirrors its field; every handler routes through Toggle.
            var openItem = Menu_AppendItem(menu, "Warn Open Paths", ToggleWarnOpenPaths, true, m_warnOpenPaths);
            openItem.ToolTipText = "Warn when open paths are present.";

            var closedItem = Menu_AppendItem(menu, "Require Closed Paths", ToggleRequireClosedPaths, true, m_requireClosedPaths);
            closedItem.ToolTipText = "Treat open paths as errors.";

            var oscillationItem = Menu_AppendItem(menu, "Check Oscillation Commands", ToggleCheckOscillationCommands, true, m_checkOscillationCommands);
            oscillationItem.ToolTipText = "Validate on/off commands when oscillation is enabled.";

            var fitItem = Menu_AppendItem(menu, "Check Work Envelope", ToggleCheckWorkEnvelope, true, m_checkWorkEnvelope);
            fitItem.ToolTipText = "Check XY bounds against supplied work area values.";
        }

        private void ToggleWarnOpenPaths(object sender, EventArgs e)
            => Toggle(ref m_warnOpenPaths, "Toggle Warn Open Paths");

        private void ToggleRequireClosedPaths(object sender, EventArgs e)
            => Toggle(ref m_requireClosedPaths, "Toggle Require Closed Paths");

        private void ToggleCheckOscillationCommands(object sender, EventArgs e)
            => Toggle(ref m_checkOscillationCommands, "Toggle Check Oscillation Commands");

        private void ToggleCheckWorkEnvelope(object sender, EventArgs e)
            => Toggle(ref m_checkWorkEnvelope, "Toggle Check Work Envelope");

        /// <summary>
        /// The undo event is recorded before the flip so that undo restores the prior value.
        /// ExpireSolution(true) re-runs SolveInstance so the outputs reflect the new option.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// Key strings here must match those looked up in Read, or the options will not round-trip.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("WarnOpenPaths", m_warnOpenPaths);
            writer.SetBoolean("RequireClosedPaths", m_requireClosedPaths);
            writer.SetBoolean("CheckOscillationCommands", m_checkOscillationCommands);
            writer.SetBoolean("CheckWorkEnvelope", m_checkWorkEnvelope);

            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Missing keys leave the field initialisers in place: false, false, true, true.
            if (reader.ItemExists("WarnOpenPaths"))
                m_warnOpenPaths = reader.GetBoolean("WarnOpenPaths");

            if (reader.ItemExists("RequireClosedPaths"))
                m_requireClosedPaths = reader.GetBoolean("RequireClosedPaths");

            if (reader.ItemExists("CheckOscillationCommands"))
                m_checkOscillationCommands = reader.GetBoolean("CheckOscillationCommands");

            if (reader.ItemExists("CheckWorkEnvelope"))
                m_checkWorkEnvelope = reader.GetBoolean("CheckWorkEnvelope");

            return base.Read(reader);
        }

        /// <summary>
        /// Immutable level/message pair. Emit counts by Level and prints the enum name as a prefix,
        /// e.g. "Warning: 2 invalid path(s) will be skipped."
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

        private enum IssueLevel
        {
            Error,
            Warning
        }

        /// <summary>
        /// Appends stream issues to the shared list and returns the label shown as "Stream Type" in
        /// the summary. Any stream that is neither knife type gets one error and is labelled by its
        /// runtime type name.
        /// </summary>
        private string ValidateStream(BaseGCodeSettings settings, List<Issue> issues)
        {
            if (settings == null)
            {
                return "Unspecified";
            }

            switch (settings)
            {
                case DragKnifeGCodeSettings drag:
                    ValidateBaseKnifeStream(drag, issues);

                    // A negative offset is an error, while exactly zero is only a warning, so both
                    // checks are needed.
                    if (drag.KnifeOffset < 0.0)
                        issues.Add(Error("Drag knife offset cannot be negative."));

                    if (drag.KnifeOffset == 0.0)
                        issues.Add(Warning("Drag knife offset is zero. This behaves more like a tangential/non-offset path."));

                    // Oscillation commands are checked only when the stream enables oscillation
                    // and the menu option is on.
                    if (drag.EnableOscillation && m_checkOscillationCommands)
                    {
                        ValidateOscillation(drag.OscillationOnCommand, drag.OscillationOffCommand, issues);
                    }

                    return "Drag Knife";

                case TangentialKnifeGCodeSettings tangential:
                    ValidateBaseKnifeStream(tangential, issues);

                    if (string.IsNullOrWhiteSpace(tangential.RotationAxisLetter))
                    {
                        issues.Add(Error("Tangential knife rotation axis is empty."));
                    }
                    else if (tangential.RotationAxisLetter.Trim().Length > 1)
                    {
                        issues.Add(Warning("Tangential knife rotation axis is longer than one character. Most posts expect a single rotary axis letter, e.g. C."));
                    }

                    // The warning fires only when lifting is enabled; a non-positive angle with
                    // lifting off is ignored.
                    if (tangential.LiftAtSharpTurns && tangential.SharpTurnAngleDegrees <= 0.0)
                    {
                        issues.Add(Warning("Lift-at-sharp-turns is enabled but sharp turn angle is zero or below."));
                    }

                    if (tangential.EnableOscillation && m_checkOscillationCommands)
                    {
                        ValidateOscillation(tangential.OscillationOnCommand, tangential.OscillationOffCommand, issues);
                    }

                    return "Tangential Knife";

                default:
                    issues.Add(Error($"Connected stream is {settings.GetType().Name}, not a drag or tangential knife stream."));
                    return settings.GetType().Name;
            }
        }

        /// <summary>
        /// Checks shared by both knife types. NaN fails every comparison, so a NaN safe height
        /// yields only the "finite" error. Negative infinity yields both that error and the
        /// negative-height warning.
        /// </summary>
        private static void ValidateBaseKnifeStream(BaseGCodeSettings settings, List<Issue> issues)
        {
            if (settings.FeedRate <= 0.0)
                issues.Add(Error("Knife feed rate must be greater than zero."));

            if (double.IsNaN(settings.SafeHeight) || double.IsInfinity(settings.SafeHeight))
                issues.Add(Error("Safe height must be finite."));

            if (settings.SafeHeight < 0.0)
                issues.Add(Warning("Safe height is negative. Confirm this matches the machine coordinate convention."));

            // CutDepth is read from the concrete type. Any other type maps to 0.0, which passes
            // the positive-depth check.
            var cutDepth = settings switch
            {
                DragKnifeGCodeSettings drag => drag.CutDepth,
                TangentialKnifeGCodeSettings tangential => tangential.CutDepth,
                _ => 0.0
            };

            if (cutDepth > 0.0)
            {
                issues.Add(Warning("Cut depth is positive. TordeTro knife streams typically use zero or negative cutting Z values."));
            }
        }

        /// <summary>
        /// Each missing command adds its own warning, so both missing gives two entries.
        /// </summary>
        private static void ValidateOscillation(string onCommand, string offCommand, List<Issue> issues)
        {
            if (string.IsNullOrWhiteSpace(onCommand))
            {
                issues.Add(Warning("Oscillation is enabled but no oscillation-on command is set."));
            }

            if (string.IsNullOrWhiteSpace(offCommand))
            {
                issues.Add(Warning("Oscillation is enabled but no oscillation-off command is set."));
            }
        }

        /// <summary>
        /// Only the job's extent is compared, not where it sits. Bounds from X 100 to 300 give
        /// width 200, which fits a work area X of 250 even though the job ends beyond 250.
        /// </summary>
        private void ValidateEnvelope(BoundingBox bounds, double workAreaX, double workAreaY, List<Issue> issues)
        {
            if (!m_checkWorkEnvelope || !bounds.IsValid)
                return;

            var width = bounds.Max.X - bounds.Min.X;
            var height = bounds.Max.Y - bounds.Min.Y;

            // A work area value of zero or below disables the check for that axis alone.
            if (workAreaX > 0.0 && width > workAreaX)
            {
                issues.Add(Error($"Job width {width:0.###} exceeds work area X {workAreaX:0.###}."));
            }

            if (workAreaY > 0.0 && height > workAreaY)
            {
                issues.Add(Error($"Job height {height:0.###} exceeds work area Y {workAreaY:0.###}."));
            }
        }

        private void Emit(
            IGH_DataAccess DA,
            IReadOnlyList<Issue> issues,
            BoundingBox bounds,
            int suppliedCount,
            int validCount,
            int closedCount,
            int openCount,
            int invalidCount,
            double totalLength,
            string streamType,
            double workAreaX,
            double workAreaY)
        {
            // Validity depends only on errors, so a job with warnings still outputs true.
            var errorCount = issues.Count(issue => issue.Level == IssueLevel.Error);
            var warningCount = issues.Count(issue => issue.Level == IssueLevel.Warning);
            var valid = errorCount == 0;

            // Only one runtime message is added, chosen by the highest severity present.
            if (errorCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Knife job validation found {errorCount} error(s).");
            }
            else if (warningCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Knife job validation found {warningCount} warning(s).");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Knife job validation passed.");
            }

            var messages = issues.Select(issue => $"{issue.Level}: {issue.Message}").ToList();
            // The issue list is never empty; a clean run outputs a single OK line.
            if (messages.Count == 0) messages.Add("OK: No issues found.");

            DA.SetData(0, valid);
            DA.SetDataList(1, messages);
            DA.SetData(2, BuildBoundsRectangle(bounds));
            DA.SetData(3, closedCount);
            DA.SetData(4, openCount);
            DA.SetData(5, BuildSummary(suppliedCount, validCount, closedCount, openCount, invalidCount, totalLength, bounds, streamType, workAreaX, workAreaY, errorCount, warningCount));
        }

        /// <summary>
        /// The flag lets the first valid box seed the total instead of being unioned with Empty. If
        /// no curve has a valid box, Empty is returned.
        /// </summary>
        private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
        {
            bool initialized = false;
            var total = BoundingBox.Empty;

            foreach (var curve in curves)
            {
                // Passing true requests an accurate box rather than a quick estimate.
                var bbox = curve.GetBoundingBox(true);
                if (!bbox.IsValid) continue;

                if (!initialized)
                {
                    total = bbox;
                    initialized = true;
                    continue;
                }

                total.Union(bbox);
            }

            return initialized ? total : BoundingBox.Empty;
        }

        /// <summary>
        /// Z is dropped: the rectangle lies on world XY and spans the box's X and Y ranges. Missing
        /// bounds give Rectangle3d.Unset.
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

        private static string BuildSummary(
            int suppliedCount,
            int validCount,
            int closedCount,
            int openCount,
            int invalidCount,
            double totalLength,
            BoundingBox bounds,
            string streamType,
            double workAreaX,
            double workAreaY,
            int errors,
            int warnings)
        {
            // Mirrors Emit's severity order: any error gives "Invalid", otherwise any warning
            // gives "Valid with warnings".
            var status = errors > 0 ? "Invalid" : warnings > 0 ? "Valid with warnings" : "Valid";
            var size = bounds.IsValid ? $"{bounds.Max.X - bounds.Min.X:0.###} x {bounds.Max.Y - bounds.Min.Y:0.###}" : "Unset";
            // Each axis is shown independently. WX=500 and WY=0 give "500 x unchecked", while both
            // zero or negative give "Unchecked".
            var workArea = workAreaX > 0.0 || workAreaY > 0.0
                ? $"{(workAreaX > 0.0 ? workAreaX.ToString("0.###") : "unchecked")} x {(workAreaY > 0.0 ? workAreaY.ToString("0.###") : "unchecked")}"
                : "Unchecked";

            return $"Status: {status}\n" +
                   $"Stream Type: {streamType}\n" +
                   $"Paths: {validCount} valid / {suppliedCount} supplied\n" +
                   $"Closed/Open: {closedCount} / {openCount}\n" +
                   $"Invalid Skipped: {invalidCount}\n" +
                   $"Total Length: {totalLength:0.###}\n" +
                   $"Job Size XY: {size}\n" +
                   $"Work Area XY: {workArea}\n" +
                   $"Errors: {errors}\n" +
                   $"Warnings: {warnings}";
        }

        /// <summary>
        /// Shorthand constructors that keep the issue-adding call sites short.
        /// </summary>
        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this GUID, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("63BC2942-3787-4D7D-893A-46335B86207A");

        /// <summary>
        /// No icon is supplied, so Grasshopper uses its default.
        /// </summary>
        protected override Bitmap Icon => null;
    }
}
