/*
 * Checks one G-code settings stream supplied to a Grasshopper component and reports what it finds.
 * SolveInstance first runs the checks common to every stream. It then picks at most one
 * process-specific validator from the stream's runtime type, and finally checks for G-code text.
 * Every finding becomes an Issue at Error or Warning level, kept in the order it was found. Emit
 * then counts the issues, shows one runtime message bubble, and writes the valid flag, the message
 * list and a summary. Only errors make the stream invalid; warnings never do.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTro.Helpers;

namespace TordeTro.Components
{
    public class ValidateStreamComponent : GH_Component
    {
        public ValidateStreamComponent()
            : base("Validate Stream", "ValidateStream", "Checks a G-code stream for missing, unsafe, or suspicious settings before generation/export.", "TordeTro", "01 Stream")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Only two levels exist: Emit counts Error toward invalidity, while Warning only changes
        /// the bubble and the summary status.
        /// </summary>
        private enum IssueLevel
        {
            Error,
            Warning
        }

        /// <summary>
        /// An immutable finding; its position in the list becomes its position in the Issues
        /// output.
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

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // The single input at index 0, read by SolveInstance with item access.
            p.AddParameter(new Param_GCodeSettings(), "GCode Stream", "G", "G-code stream to validate.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indices 0, 1 and 2 are written by position in Emit, so reordering these
            // registrations would misroute the values.
            p.AddBooleanParameter("Valid", "V", "True when no error-level issues were found.", GH_ParamAccess.item);
            p.AddTextParameter("Issues", "I", "Validation issues and warnings.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable validation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_GCodeSettings ghStream = null;
            // With no usable input the method returns before Emit, so no outputs or bubble are set
            // for this solve.
            if (!DA.GetData(0, ref ghStream)) return;

            // The null-conditional makes a null wrapper and a wrapper holding null both take the
            // same null branch below.
            BaseGCodeSettings settings = ghStream?.Value;
            List<Issue> issues = new List<Issue>();

            // A null stream yields exactly one error with type "Unknown", so Valid is false and
            // the summary shows Errors: 1.
            if (settings == null)
            {
                issues.Add(Error("Stream is null or invalid."));
                Emit(DA, issues, "Unknown");
                return;
            }

            // Base checks run first, so their messages precede any process-specific ones in the
            // output list.
            ValidateBase(settings, issues);

            // Only the first matching case runs, so the order of cases matters if any of these
            // settings types derive from one another.
            switch (settings)
            {
                case MillingGCodeSettings milling:
                    ValidateMilling(milling, issues);
                    break;
                case PrintingGCodeSettings printing:
                    ValidatePrinting(printing, issues);
                    break;
                case LaserCuttingGCodeSettings laser:
                    ValidateLaser(laser, issues);
                    break;
                case WaterjetGCodeSettings waterjet:
                    ValidateWaterjet(waterjet, issues);
                    break;
                case DragKnifeGCodeSettings dragKnife:
                    ValidateDragKnife(dragKnife, issues);
                    break;
                case TangentialKnifeGCodeSettings tangentialKnife:
                    ValidateTangentialKnife(tangentialKnife, issues);
                    break;
                default:
                    // An unrecognised stream type adds a warning rather than an error, so at best
                    // it reports "Valid with warnings".
                    issues.Add(Warning($"No process-specific validator exists for {settings.GetType().Name}. Base stream checks only."));
                    break;
            }

            // Null and empty text are both treated as uninitialised, and this is only a warning.
            // It is added last, after all process checks.
            if (settings.GCode == null || settings.GCode.Length == 0)
            {
                issues.Add(Warning("Stream contains no initialized G-code text. Confirm the stream was initialized before export."));
            }

            Emit(DA, issues, settings.GetType().Name);
        }

        /// <summary>
        /// Counts issues by level, then derives the valid flag, the bubble, the list and the
        /// summary from the same counts.
        /// </summary>
        private void Emit(IGH_DataAccess DA, IReadOnlyList<Issue> issues, string streamType)
        {
            int errors = 0;
            int warnings = 0;

            foreach (var issue in issues)
            {
                if (issue.Level == IssueLevel.Error) errors++;
                if (issue.Level == IssueLevel.Warning) warnings++;
            }

            bool valid = errors == 0;

            // Only one bubble is shown: any error outranks warnings, and the Remark appears only
            // when both counts are zero.
            if (!valid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Stream validation found {errors} error(s).");
            }
            else if (warnings > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Stream validation found {warnings} warning(s).");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Stream validation passed.");
            }

            var messages = new List<string>(issues.Count);
            foreach (var issue in issues)
            {
                messages.Add($"{issue.Level}: {issue.Message}");
            }

            // The placeholder keeps the list non-empty, but the summary still receives
            // issues.Count, so it reports Total Issues: 0.
            if (messages.Count == 0)
            {
                messages.Add("OK: No issues found.");
            }

            DA.SetData(0, valid);
            DA.SetDataList(1, messages);
            DA.SetData(2, BuildSummary(streamType, errors, warnings, issues.Count));
        }

        /// <summary>
        /// The status uses the same precedence as the bubble; for example errors 0 and warnings 2
        /// give "Valid with warnings" with Total Issues: 2.
        /// </summary>
        private static string BuildSummary(string streamType, int errors, int warnings, int issueCount)
        {
            string status = errors > 0 ? "Invalid" : warnings > 0 ? "Valid with warnings" : "Valid";
            return
                $"Status: {status}\n" +
                $"Stream Type: {streamType}\n" +
                $"Errors: {errors}\n" +
                $"Warnings: {warnings}\n" +
                $"Total Issues: {issueCount}";
        }

        private static void ValidateBase(BaseGCodeSettings settings, List<Issue> issues)
        {
            if (settings.FeedRate <= 0)
            {
                issues.Add(Error("Feed rate must be greater than zero."));
            }

            // NaN and either infinity are errors. Because of the else-if, negative infinity
            // reports the error and not the negative-height warning.
            if (double.IsNaN(settings.SafeHeight) || double.IsInfinity(settings.SafeHeight))
            {
                issues.Add(Error("Safe height must be a finite number."));
            }
            else if (settings.SafeHeight < 0)
            {
                issues.Add(Warning("Safe height is negative. Confirm this matches the machine coordinate convention."));
            }

            // An invalid or unset position only warns, so it never makes the stream invalid on its
            // own.
            if (!settings.CurrentPosition.IsValid)
            {
                issues.Add(Warning("Current position is invalid or unset."));
            }
        }

        private static void ValidateMilling(MillingGCodeSettings settings, List<Issue> issues)
        {
            if (settings.SpindleSpeed <= 0)
            {
                issues.Add(Error("Milling spindle speed must be greater than zero."));
            }

            // A non-positive plunge feed only warns, unlike spindle speed, which is an error.
            if (settings.PlungeFeedRate <= 0)
            {
                issues.Add(Warning("Plunge feed resolves to zero or below."));
            }

            if (settings.Tool == null)
            {
                issues.Add(Warning("No initial endmill tool is attached to the stream."));
            }

            // Both arc checks apply only while arc fitting is enabled. The machine-support check
            // is also skipped when no machine profile is attached.
            if (settings.EnableArcFitting && settings.ArcFitTolerance <= 0)
            {
                issues.Add(Error("Arc fitting is enabled but arc tolerance is not greater than zero."));
            }

            if (settings.EnableArcFitting && settings.Machine != null && !settings.Machine.SupportsArcs)
            {
                issues.Add(Error("Arc fitting is enabled but the attached machine profile does not support arcs."));
            }
        }

        private static void ValidatePrinting(PrintingGCodeSettings settings, List<Issue> issues)
        {
            // Each line is an independent check, so one bad value can raise several issues.
            if (settings.FilamentDiameter <= 0) issues.Add(Error("Filament diameter must be greater than zero."));
            if (settings.NozzleDiameter <= 0) issues.Add(Error("Nozzle diameter must be greater than zero."));
            if (settings.LayerHeight <= 0) issues.Add(Error("Layer height must be greater than zero."));
            // For example, layer 0.3 with nozzle 0.25 warns. A nozzle of 0 with a positive layer
            // raises both the nozzle error and this warning.
            if (settings.LayerHeight > settings.NozzleDiameter) issues.Add(Warning("Layer height is larger than nozzle diameter."));
            if (settings.FlowMultiplier <= 0) issues.Add(Error("Flow multiplier must be greater than zero."));
            if (settings.ExtruderTemp <= 0) issues.Add(Warning("Extruder temperature is zero or below."));
            // The accepted range is -1 through 255 inclusive, with -1 meaning unset; each fan
            // setting is checked on its own.
            if (settings.DefaultFanPwm < -1 || settings.DefaultFanPwm > 255) issues.Add(Error("Default fan PWM must be between 0 and 255, or -1 for unset."));
            if (settings.ActiveFanPwm < -1 || settings.ActiveFanPwm > 255) issues.Add(Error("Active fan PWM must be between 0 and 255, or -1 for unset."));
            if (settings.EnableRetraction && settings.RetractionLength <= 0) issues.Add(Warning("Retraction is enabled but retraction length is zero or below."));
            if (settings.EnableArcFittingFDM && settings.ArcFitToleranceFDM <= 0) issues.Add(Error("FDM arc fitting is enabled but arc tolerance is not greater than zero."));
            // This reads the base SafeHeight, which the base check only warns about when negative;
            // here zero also warns once safe-height travel is on.
            if (settings.UseSafeHeightForTravels && settings.SafeHeight <= 0) issues.Add(Warning("Safe-height travel is enabled but Safe Height is zero or below."));
        }

        private static void ValidateLaser(LaserCuttingGCodeSettings settings, List<Issue> issues)
        {
            if (settings.LaserPower <= 0)
            {
                issues.Add(Warning("Laser power is zero or below."));
            }

            // The && short-circuit means the kerf width is only computed when compensation is
            // enabled.
            if (settings.EnableKerfCompensation && settings.KerfWidth() <= 0)
            {
                issues.Add(Error("Kerf compensation is enabled but calculated kerf width is zero or below."));
            }

            // The warning needs both lengths to be non-positive; one positive lead length is
            // enough to pass.
            if (settings.EnableLeadInOut &&
                settings.LeadInLength <= 0 &&
                settings.LeadOutLength <= 0)
            {
                issues.Add(Warning("Lead in/out is enabled but both lead lengths are zero or below."));
            }

            if (settings.EnableCornerCompensation && settings.CornerSpeedScale <= 0)
            {
                issues.Add(Error("Corner compensation speed scale must be greater than zero."));
            }
        }

        private static void ValidateWaterjet(WaterjetGCodeSettings settings, List<Issue> issues)
        {
            if (settings.WaterPressure <= 0) issues.Add(Warning("Water pressure is zero or below."));
            // Quality must be an integer-style level from 1 to 5 inclusive. A pierce dwell of
            // exactly 0 is accepted.
            if (settings.DefaultQuality < 1 || settings.DefaultQuality > 5) issues.Add(Error("Default waterjet quality must be between 1 and 5."));
            if (settings.PierceDwellSeconds < 0) issues.Add(Error("Pierce dwell cannot be negative."));
            // Tab length and tab interval are checked separately, so an enabled auto-tab setup can
            // raise two errors.
            if (settings.EnableAutoTabs && settings.TabLength <= 0) issues.Add(Error("Auto tabs are enabled but tab length is not greater than zero."));
            if (settings.EnableAutoTabs && settings.TabInterval <= 0) issues.Add(Error("Auto tabs are enabled but tab interval is not greater than zero."));
            if (settings.EnableTaperCompensation && settings.TaperMinScale <= 0) issues.Add(Error("Taper compensation minimum scale must be greater than zero."));
        }

        private static void ValidateDragKnife(DragKnifeGCodeSettings settings, List<Issue> issues)
        {
            // A knife offset of zero is accepted; only negative values are errors.
            if (settings.KnifeOffset < 0) issues.Add(Error("Knife offset cannot be negative."));
            // Null, empty and whitespace-only commands all count as missing, and they only warn.
            if (settings.EnableOscillation && string.IsNullOrWhiteSpace(settings.OscillationOnCommand)) issues.Add(Warning("Oscillation is enabled but no oscillation-on command is set."));
            if (settings.EnableOscillation && string.IsNullOrWhiteSpace(settings.OscillationOffCommand)) issues.Add(Warning("Oscillation is enabled but no oscillation-off command is set."));
        }

        private static void ValidateTangentialKnife(TangentialKnifeGCodeSettings settings, List<Issue> issues)
        {
            // An empty or whitespace-only axis letter is an error, unlike the oscillation command
            // checks below, which only warn.
            if (string.IsNullOrWhiteSpace(settings.RotationAxisLetter)) issues.Add(Error("Tangential knife rotation axis is empty."));
            if (settings.LiftAtSharpTurns && settings.SharpTurnAngleDegrees <= 0) issues.Add(Warning("Lift-at-sharp-turns is enabled but sharp turn angle is zero or below."));
            if (settings.EnableOscillation && string.IsNullOrWhiteSpace(settings.OscillationOnCommand)) issues.Add(Warning("Oscillation is enabled but no oscillation-on command is set."));
            if (settings.EnableOscillation && string.IsNullOrWhiteSpace(settings.OscillationOffCommand)) issues.Add(Warning("Oscillation is enabled but no oscillation-off command is set."));
        }

        /// <summary>
        /// Factory helpers that keep every validator's Add calls short and tie each message to its
        /// level.
        /// </summary>
        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        /// <summary>
        /// Grasshopper uses this identifier to match saved definitions to the component, so
        /// changing it would leave existing files unable to resolve this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1A4D1F5F-0B3A-4F8A-8C3F-86DE809775A1");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("Inspector3.png");
    }
}
