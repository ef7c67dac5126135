/*
 * Audits a single milling machine profile in Grasshopper and reports whether it can be used.
 * SolveInstance reads the profile and runs five validators in a fixed order. Each validator
 * appends Issue records to one shared list. Emit then counts errors and warnings, raises one
 * runtime message and writes the four outputs. Only error-level issues make the profile invalid;
 * warnings change the summary status but never the Valid flag. A null profile skips the validators
 * and produces one error plus placeholder text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using TordeTro.Machines;
using TordeTro.Parameters;
using Rhino.Geometry;

namespace TordeTro.Components
{
    public class ValidateMachineProfileComponent : GH_Component
    {
        /// <summary>
        /// Registers the display name, nickname, description, the "TordeTro" category and the "01
        /// Stream" subcategory.
        /// </summary>
        public ValidateMachineProfileComponent()
          : base(
              "Validate Machine Profile",
              "ValidateMachine",
              "Checks a milling machine profile for invalid limits, capability contradictions, and incomplete setup assumptions.",
              "TordeTro",
              "01 Stream")
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Single item input holding the profile wrapper; SolveInstance unwraps its Value.
            p.AddParameter(
                new Param_MachineProfile(),
                "Machine Profile",
                "Machine",
                "Machine profile to audit before using it in milling streams, feeds/speeds, or validation.",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output order matters: Emit writes by index (0 Valid, 1 Issues, 2 Capabilities, 3
            // Summary), so reordering these registrations requires changing the SetData indices
            // too.
            p.AddBooleanParameter(
                "Valid",
                "V",
                "True when no error-level machine profile issues were found.",
                GH_ParamAccess.item);
            p.AddTextParameter(
                "Issues",
                "I",
                "Machine profile issues and warnings.",
                GH_ParamAccess.list);
            p.AddTextParameter(
                "Capabilities",
                "C",
                "Readable capability and limits summary.",
                GH_ParamAccess.item);
            p.AddTextParameter(
                "Summary",
                "S",
                "Short machine profile validation summary.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_MachineProfile machineGoo = null;
            // When no data can be read, the method returns before any output is set or any runtime
            // message is added.
            if (!DA.GetData(0, ref machineGoo))
                return;

            // A wrapper whose Value is null is handled the same way as a missing profile.
            MachineProfile machine = machineGoo != null ? machineGoo.Value : null;
            List<Issue> issues = new List<Issue>();

            if (machine == null)
            {
                // The null path still goes through Emit, so the outputs carry placeholders like
                // "(invalid)" instead of staying empty.
                issues.Add(Error("Machine profile is null or invalid."));
                Emit(DA, null, issues);
                return;
            }

            // The validators do not depend on each other; their call order only sets the order of
            // lines in the Issues output.
            ValidateIdentity(machine, issues);
            ValidateEnvelope(machine, issues);
            ValidateSpindle(machine, issues);
            ValidateMotion(machine, issues);
            ValidateCapabilities(machine, issues);

            Emit(DA, machine, issues);
        }

        private void Emit(IGH_DataAccess DA, MachineProfile machine, IReadOnlyList<Issue> issues)
        {
            int errorCount = issues.Count(issue => issue.Level == IssueLevel.Error);
            int warningCount = issues.Count(issue => issue.Level == IssueLevel.Warning);
            // Valid depends on errors alone, so a profile with five warnings and no errors is
            // still true.
            bool valid = errorCount == 0;

            // Exactly one runtime message is raised, and errors take precedence over warnings.
            if (errorCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Machine profile validation found {errorCount} error(s).");
            else if (warningCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Machine profile validation found {warningCount} warning(s).");
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Machine profile validation passed.");

            // An empty issue list is replaced by a single OK line, so the Issues output always has
            // at least one entry. Each issue is prefixed with its level name, for example
            // "Warning: Machine name is empty."
            List<string> issueMessages = issues.Count > 0
                ? issues.Select(issue => $"{issue.Level}: {issue.Message}").ToList()
                : new List<string> { "OK: No machine profile issues found." };

            DA.SetData(0, valid);
            DA.SetDataList(1, issueMessages);
            DA.SetData(2, BuildCapabilities(machine));
            DA.SetData(3, BuildSummary(machine, valid, errorCount, warningCount));
        }

        private static void ValidateIdentity(MachineProfile machine, List<Issue> issues)
        {
            // Whitespace-only names count as empty; identity gaps are only warnings.
            if (string.IsNullOrWhiteSpace(machine.Name))
                issues.Add(Warning("Machine name is empty."));

            if (string.IsNullOrWhiteSpace(machine.Controller))
                issues.Add(Warning("Controller name is empty."));
        }

        private static void ValidateEnvelope(MachineProfile machine, List<Issue> issues)
        {
            // Each axis is checked on its own, so a profile with all three dimensions at zero
            // yields three separate errors.
            if (machine.WorkAreaX <= 0.0)
                issues.Add(Error("Work area X must be greater than zero."));
            if (machine.WorkAreaY <= 0.0)
                issues.Add(Error("Work area Y must be greater than zero."));
            if (machine.WorkAreaZ <= 0.0)
                issues.Add(Error("Work area Z must be greater than zero."));
        }

        private static void ValidateSpindle(MachineProfile machine, List<Issue> issues)
        {
            // Unset values pass here; only a set value of zero or less is an error. The cross
            // checks below run only when both values they compare are set.
            ValidatePositiveOptional("Spindle minimum RPM", machine.SpindleMinRPM, issues);
            ValidatePositiveOptional("Spindle maximum RPM", machine.SpindleMaxRPM, issues);
            ValidatePositiveOptional("Spindle power kW", machine.SpindlePowerKW, issues);
            ValidatePositiveOptional("Preferred power band minimum RPM", machine.PreferredPowerBandMinRPM, issues);
            ValidatePositiveOptional("Preferred power band maximum RPM", machine.PreferredPowerBandMaxRPM, issues);

            // Equal limits are allowed; min 24000 with max 18000 is an error.
            if (machine.SpindleMinRPM.HasValue && machine.SpindleMaxRPM.HasValue &&
                machine.SpindleMinRPM.Value > machine.SpindleMaxRPM.Value)
            {
                issues.Add(Error("Spindle minimum RPM is greater than maximum RPM."));
            }

            if (machine.PreferredPowerBandMinRPM.HasValue && machine.PreferredPowerBandMaxRPM.HasValue &&
                machine.PreferredPowerBandMinRPM.Value > machine.PreferredPowerBandMaxRPM.Value)
            {
                issues.Add(Error("Preferred power band minimum RPM is greater than preferred maximum RPM."));
            }

            // A power band reaching outside the spindle range is only a warning. For example, a
            // band of 6000 to 20000 on a spindle rated 8000 to 18000 raises both warnings below.
            if (machine.PreferredPowerBandMinRPM.HasValue && machine.SpindleMinRPM.HasValue &&
                machine.PreferredPowerBandMinRPM.Value < machine.SpindleMinRPM.Value)
            {
                issues.Add(Warning("Preferred power band minimum RPM is below the spindle minimum RPM."));
            }

            if (machine.PreferredPowerBandMaxRPM.HasValue && machine.SpindleMaxRPM.HasValue &&
                machine.PreferredPowerBandMaxRPM.Value > machine.SpindleMaxRPM.Value)
            {
                issues.Add(Warning("Preferred power band maximum RPM is above the spindle maximum RPM."));
            }

            // Only an unset maximum is reported; an unset minimum RPM produces no issue.
            if (!machine.SpindleMaxRPM.HasValue)
                issues.Add(Warning("Spindle maximum RPM is unset, so stream and feeds/speeds clamping cannot limit RPM."));
        }

        private static void ValidateMotion(MachineProfile machine, List<Issue> issues)
        {
            ValidatePositiveOptional("Maximum XY feed", machine.MaxFeedXY, issues);
            ValidatePositiveOptional("Maximum Z feed", machine.MaxFeedZ, issues);
            ValidatePositiveOptional("Maximum XY rapid", machine.MaxRapidXY, issues);
            ValidatePositiveOptional("Maximum Z rapid", machine.MaxRapidZ, issues);

            // Missing feed limits are warnings, while missing rapid limits produce no issue.
            if (!machine.MaxFeedXY.HasValue)
                issues.Add(Warning("Maximum XY feed is unset, so stream validation cannot clamp feed moves."));
            if (!machine.MaxFeedZ.HasValue)
                issues.Add(Warning("Maximum Z feed is unset, so plunge/feed validation cannot clamp Z moves."));

            // Rapid at 5000 with feed at 6000 warns; equal values do not.
            if (machine.MaxRapidXY.HasValue && machine.MaxFeedXY.HasValue &&
                machine.MaxRapidXY.Value < machine.MaxFeedXY.Value)
            {
                issues.Add(Warning("Maximum XY rapid is below maximum XY feed. Confirm this is intentional."));
            }

            if (machine.MaxRapidZ.HasValue && machine.MaxFeedZ.HasValue &&
                machine.MaxRapidZ.Value < machine.MaxFeedZ.Value)
            {
                issues.Add(Warning("Maximum Z rapid is below maximum Z feed. Confirm this is intentional."));
            }
        }

        private static void ValidateCapabilities(MachineProfile machine, List<Issue> issues)
        {
            // The reverse combination, arcs with no helical moves, is accepted.
            if (!machine.SupportsArcs && machine.SupportsHelicalMoves)
                issues.Add(Warning("Helical moves are enabled while arcs are disabled. Helical interpolation requires arc support."));

            // Only Mist and Flood defaults are checked against the support flags, and such a
            // mismatch is an error rather than a warning.
            if (machine.DefaultCoolant == CoolantMode.Mist && !machine.SupportsMistCoolant)
                issues.Add(Error("Default coolant is Mist, but mist coolant is not supported."));

            if (machine.DefaultCoolant == CoolantMode.Flood && !machine.SupportsFloodCoolant)
                issues.Add(Error("Default coolant is Flood, but flood coolant is not supported."));

            // Tool slot consistency is checked in both directions as warnings. Slots of zero or
            // unset with the changer disabled raise nothing.
            if (machine.HasAutomaticToolChanger && (!machine.ToolSlots.HasValue || machine.ToolSlots.Value <= 0))
                issues.Add(Warning("Automatic tool changer is enabled but tool slot count is unset or invalid."));

            if (!machine.HasAutomaticToolChanger && machine.ToolSlots.HasValue && machine.ToolSlots.Value > 0)
                issues.Add(Warning("Tool slot count is set, but automatic tool changer is disabled."));
        }

        /// <summary>
        /// Shared positivity rule: a value of 0 or -1 yields "&lt;label&gt; must be greater than
        /// zero when set."; null passes silently.
        /// </summary>
        private static void ValidatePositiveOptional(string label, double? value, List<Issue> issues)
        {
            if (value.HasValue && value.Value <= 0.0)
                issues.Add(Error($"{label} must be greater than zero when set."));
        }

        /// <summary>
        /// Builds one line per capability group; the null check covers the invalid-profile path
        /// from SolveInstance.
        /// </summary>
        private static string BuildCapabilities(MachineProfile machine)
        {
            if (machine == null)
                return "Machine: (invalid)";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Name: {machine.Name}");
            sb.AppendLine($"Controller: {machine.Controller}");
            // The "0.###" format keeps up to three decimals, so 600.25 prints as "600.25" and
            // 500.0 as "500".
            sb.AppendLine($"Work Area: {machine.WorkAreaX:0.###} x {machine.WorkAreaY:0.###} x {machine.WorkAreaZ:0.###}");
            sb.AppendLine($"Spindle RPM: {Format(machine.SpindleMinRPM)} to {Format(machine.SpindleMaxRPM)}");
            sb.AppendLine($"Preferred RPM: {Format(machine.PreferredPowerBandMinRPM)} to {Format(machine.PreferredPowerBandMaxRPM)}");
            sb.AppendLine($"Spindle Power: {Format(machine.SpindlePowerKW)} kW");
            sb.AppendLine($"Max Feed XY/Z: {Format(machine.MaxFeedXY)} / {Format(machine.MaxFeedZ)}");
            sb.AppendLine($"Max Rapid XY/Z: {Format(machine.MaxRapidXY)} / {Format(machine.MaxRapidZ)}");
            sb.AppendLine($"Arcs/Helical: {(machine.SupportsArcs ? "Arcs" : "No arcs")}, {(machine.SupportsHelicalMoves ? "Helical" : "No helical")}");
            sb.AppendLine($"Coolant: mist {(machine.SupportsMistCoolant ? "yes" : "no")}, flood {(machine.SupportsFloodCoolant ? "yes" : "no")}, air {(machine.SupportsAirBlast ? "yes" : "no")}, default {machine.DefaultCoolant}");
            // Append instead of AppendLine, so the text has no trailing line break.
            sb.Append($"ATC: {(machine.HasAutomaticToolChanger ? "yes" : "no")}, slots {(machine.ToolSlots.HasValue ? machine.ToolSlots.Value.ToString() : "(unset)")}");
            return sb.ToString();
        }

        /// <summary>
        /// Status has three states. With 0 errors and 2 warnings it reads "Valid with warnings";
        /// any error gives "Invalid". Lines are joined with "\n" regardless of platform.
        /// </summary>
        private static string BuildSummary(MachineProfile machine, bool valid, int errors, int warnings)
        {
            return
                $"Status: {(valid ? (warnings > 0 ? "Valid with warnings" : "Valid") : "Invalid")}\n" +
                $"Machine: {(machine == null ? "(invalid)" : machine.Name)}\n" +
                $"Controller: {(machine == null ? "(unknown)" : machine.Controller)}\n" +
                $"Errors: {errors}\n" +
                $"Warnings: {warnings}";
        }

        private static string Format(double? value) => value.HasValue ? value.Value.ToString("0.###") : "(unset)";

        /// <summary>
        /// Factory helpers that keep each validator line short.
        /// </summary>
        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        /// <summary>
        /// Immutable pairing of a severity and a message, used only inside this component.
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
        /// Only two severities exist; their names are printed as the prefix of each Issues line.
        /// </summary>
        private enum IssueLevel
        {
            Error,
            Warning
        }

        /// <summary>
        /// Grasshopper uses this GUID to match saved definitions to the component, so it must stay
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7837E58E-10E4-451F-A607-D79A171B8BAF");
        /// <summary>
        /// The icon is requested by file name through IconLoader.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("ValidateMachineProfileIcon.png");
    }
}
