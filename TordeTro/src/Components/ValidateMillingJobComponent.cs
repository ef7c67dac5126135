/*
 * Checks milling curves, plus an optional milling stream, machine profile and tool, and reports
 * problems before G-code is generated; nothing it checks is changed. SolveInstance reads the
 * inputs, resolves the tolerance and sorts the curves into valid, invalid, closed, open and sliver
 * counts. It then runs the validators in a fixed order, and each one appends to a single shared
 * issue list. Emit turns that list into the outputs, and Valid is true only when no Error-level
 * issue was added. The four menu toggles are component state: they are saved by Write and restored
 * by Read, and they decide which checks run and how severe open curves are.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Grasshopper.Kernel;

using TordeTro.Helpers;
using TordeTro.Machines;
using TordeTro.Parameters;
using TordeTro.Tools;

using Rhino;
using Rhino.Geometry;

namespace TordeTro.Components
{
    /// <summary>
    /// Validates a set of milling curves and optional milling stream/machine/tool setup.
    /// </summary>
    public class ValidateMillingJobComponent : GH_Component
    {
        /// <summary>
        /// When true, open curves raise an Error instead of a Warning. The default is false; the
        /// menu flips it and Write/Read persist it.
        /// </summary>
        private bool m_requireClosedCurves = false;
        /// <summary>
        /// Gates ValidateEnvelope completely. When false, no XY or Z work-area comparison is made.
        /// </summary>
        private bool m_checkMachineEnvelope = true;
        /// <summary>
        /// Gates only the stream-versus-tool RPM/feed comparisons in ValidateTool. The basic
        /// diameter, length and flute checks run regardless.
        /// </summary>
        private bool m_checkToolLimits = true;
        /// <summary>
        /// Gates the stream-versus-machine checks in ValidateMachine. The non-positive work-area
        /// warning still runs when this is false.
        /// </summary>
        private bool m_checkMachineLimits = true;

        /// <summary>
        /// Registers the display name, nickname, description, and the "TordeTro" category with the
        /// "Milling" subcategory.
        /// </summary>
        public ValidateMillingJobComponent()
            : base("Validate Milling Job", "ValidateMill",
                "Checks milling curves, stream settings, tool limits, machine limits, and optional work-envelope fit before G-code generation.",
                "TordeTro", "Milling")
        {
        }

        /// <summary>
        /// Places the component in the secondary group of its subcategory's toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Inputs are read by index in SolveInstance (0 Curves, 1 Milling Stream, 2 Machine, 3 Cut
        /// Depth, 4 Tolerance). Reordering them means updating every p[n] and DA.GetData index.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Milling curves or toolpaths to validate.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "Milling Stream", "MS", "Optional milling stream to validate against.", GH_ParamAccess.item);
            // Optional is set through the index of the parameter just added, so these p[n] indices
            // must track registration order.
            p[1].Optional = true;
            p.AddParameter(new Param_MachineProfile(), "Machine", "M", "Optional machine profile. If omitted, the stream machine profile is used when present.", GH_ParamAccess.item);
            p[2].Optional = true;
            // The default of 0 keeps the Z check in ValidateEnvelope off. BuildSummary then
            // reports the depth as "Unchecked".
            p.AddNumberParameter("Cut Depth", "D", "Optional total cut depth for Z/work-envelope checks. Use 0 to skip depth check.", GH_ParamAccess.item, 0.0);
            p[3].Optional = true;
            // The default of 0 makes SolveInstance fall back to the document tolerance (or 0.01)
            // instead of using a literal zero.
            p.AddNumberParameter("Tolerance", "Tol", "Validation tolerance. Values <= 0 use the Rhino document tolerance.", GH_ParamAccess.item, 0.0);
        }

        /// <summary>
        /// Output indices 0–5 must match the DA.SetData calls in Emit.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Valid", "V", "True when no error-level issues were found.", GH_ParamAccess.item);
            p.AddTextParameter("Issues", "I", "Validation issues and warnings.", GH_ParamAccess.list);
            p.AddRectangleParameter("Bounds", "B", "XY bounds of valid milling curves.", GH_ParamAccess.item);
            p.AddIntegerParameter("Closed Count", "Closed", "Number of valid closed curves.", GH_ParamAccess.item);
            p.AddIntegerParameter("Open Count", "Open", "Number of valid open curves.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable milling validation summary.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs once per solution. It gathers inputs, classifies the curves, runs each validator
        /// against the shared issue list, and hands everything to Emit.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var suppliedCurves = new List<Curve>();
            GH_GCodeSettings settingsWrapper = null;
            GH_MachineProfile machineWrapper = null;
            double cutDepth = 0.0;
            double tolerance = 0.0;

            // If the curve list cannot be read, the method returns before any output is set. The
            // "No curves were supplied" error is therefore reached only when retrieval succeeds
            // with zero items.
            if (!DA.GetDataList(0, suppliedCurves))
                return;

            // A failed GetData on the optional inputs leaves these locals at null or 0.0. Later
            // code treats those values as "not supplied".
            DA.GetData(1, ref settingsWrapper);
            DA.GetData(2, ref machineWrapper);
            DA.GetData(3, ref cutDepth);
            DA.GetData(4, ref tolerance);

            // Tolerance matters for deciding what counts as a real, valid curve:
            // sub-tolerance fragments are noise, not error. If the caller supplied
            // 0 or less, resolve it to the Rhino document's own idea of numeric noise.
            if (tolerance <= 0.0)
            {
                var doc = RhinoDoc.ActiveDoc;
                // Falls back to 0.01 when there is no active document to supply a model tolerance.
                tolerance = doc != null ? doc.ModelAbsoluteTolerance : 0.01;
            }

            var issues = new List<Issue>();
            var validCurves = new List<Curve>();
            int invalidCount = 0;
            int closedCount = 0;
            int openCount = 0;
            int sliverCount = 0;
            double totalLength = 0.0;

            // Null or invalid curves are only counted and skipped. Every other curve, including
            // slivers, stays in validCurves, so slivers still feed the bounds, the closed/open
            // counts and the later validators.
            foreach (var curve in suppliedCurves)
            {
                if (curve == null || !curve.IsValid)
                {
                    invalidCount++;
                    continue;
                }

                validCurves.Add(curve);
                totalLength += curve.GetLength();

                if (curve.IsClosed)
                    closedCount++;
                else
                    openCount++;

                // A sliver is a curve no longer than the tolerance. For example, with tolerance
                // 0.01, a curve of length 0.008 is counted here and also remains a valid curve.
                if (curve.GetLength() <= tolerance)
                    sliverCount++;
            }

            // For an empty input only this error fires, because the "No valid milling curves"
            // check below also requires supplied curves.
            if (suppliedCurves.Count == 0)
                issues.Add(Error("No curves were supplied."));

            if (invalidCount > 0)
                issues.Add(Warning($"{invalidCount} invalid curve(s) will be skipped."));

            if (validCurves.Count == 0 && suppliedCurves.Count > 0)
                issues.Add(Error("No valid milling curves were found."));

            if (sliverCount > 0)
                issues.Add(Warning($"{sliverCount} curve(s) are at or below tolerance length."));

            // With the toggle on, open curves are a hard error. Otherwise they are still reported
            // as a warning, so any open curve yields at least a warning.
            if (m_requireClosedCurves && openCount > 0)
                issues.Add(Error($"{openCount} open curve(s) found, but Require Closed Curves is enabled."));
            else if (openCount > 0)
                issues.Add(Warning($"{openCount} open curve(s) found. This is fine for centerline operations, but risky for pocket/profile operations."));

            // Returns null both when no stream is connected and when the stream is not milling
            // settings. All later checks treat a null result as "no stream".
            MillingGCodeSettings milling = ValidateStream(settingsWrapper?.Value, issues);

            // An explicitly connected machine takes priority. The stream's own machine is used
            // only when that input is empty.
            MachineProfile machine = machineWrapper?.Value;
            if (machine == null)
                machine = milling?.Machine;

            // The tool comes only from the stream, so without a milling stream every tool check is
            // skipped.
            EndmillTool tool = milling?.Tool;

            // The validators run in this order, and it sets the order of lines in the Issues
            // output.
            ValidateTool(tool, milling, issues);
            ValidateMachine(machine, milling, issues);

            // Bounds come from valid curves only. If none has a valid box, the result is
            // BoundingBox.Empty, which is not valid, so the envelope check is skipped and the
            // rectangle and size are reported as unset.
            var bounds = ComputeBounds(validCurves);

            ValidateEnvelope(bounds, cutDepth, machine, issues);
            ValidateGeometryAgainstTool(validCurves, tool, tolerance, issues);
            ValidateCreativeMillingMetadata(validCurves, tolerance, issues);

            // The counts passed here come from the classification loop, not from the issue list.
            Emit(DA, issues, bounds, suppliedCurves.Count, validCurves.Count, closedCount, openCount, invalidCount, totalLength, cutDepth, machine, tool);
        }

        /// <summary>
        /// Each item shows its field's current value as its checked state, and clicking it calls
        /// the matching Toggle handler.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Require Closed Curves", ToggleRequireClosedCurves, true, m_requireClosedCurves).ToolTipText = "Treat open curves as errors.";
            Menu_AppendItem(menu, "Check Machine Envelope", ToggleCheckMachineEnvelope, true, m_checkMachineEnvelope).ToolTipText = "Check XY size and optional cut depth against machine work area.";
            Menu_AppendItem(menu, "Check Tool Limits", ToggleCheckToolLimits, true, m_checkToolLimits).ToolTipText = "Check stream feed/RPM against attached endmill limits.";
            Menu_AppendItem(menu, "Check Machine Limits", ToggleCheckMachineLimits, true, m_checkMachineLimits).ToolTipText = "Check stream feed/RPM/coolant/arcs against attached machine limits.";
        }

        private void ToggleRequireClosedCurves(object sender, EventArgs e) => Toggle(ref m_requireClosedCurves, "Toggle Require Closed Curves");
        private void ToggleCheckMachineEnvelope(object sender, EventArgs e) => Toggle(ref m_checkMachineEnvelope, "Toggle Check Machine Envelope");
        private void ToggleCheckToolLimits(object sender, EventArgs e) => Toggle(ref m_checkToolLimits, "Toggle Check Tool Limits");
        private void ToggleCheckMachineLimits(object sender, EventArgs e) => Toggle(ref m_checkMachineLimits, "Toggle Check Machine Limits");

        /// <summary>
        /// The undo record is made before the flip, so undo restores the prior value.
        /// ExpireSolution(true) then re-runs validation with the new setting.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        /// <summary>
        /// These key names must match those in Read exactly, or the settings will not survive a
        /// save/load cycle.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("RequireClosedCurves", m_requireClosedCurves);
            writer.SetBoolean("CheckMachineEnvelope", m_checkMachineEnvelope);
            writer.SetBoolean("CheckToolLimits", m_checkToolLimits);
            writer.SetBoolean("CheckMachineLimits", m_checkMachineLimits);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each key is read only if present, so files that lack a key keep the field's default.
            if (reader.ItemExists("RequireClosedCurves")) m_requireClosedCurves = reader.GetBoolean("RequireClosedCurves");
            if (reader.ItemExists("CheckMachineEnvelope")) m_checkMachineEnvelope = reader.GetBoolean("CheckMachineEnvelope");
            if (reader.ItemExists("CheckToolLimits")) m_checkToolLimits = reader.GetBoolean("CheckToolLimits");
            if (reader.ItemExists("CheckMachineLimits")) m_checkMachineLimits = reader.GetBoolean("CheckMachineLimits");
            return base.Read(reader);
        }

        /// <summary>
        /// Accepts only MillingGCodeSettings. Any other stream type adds one Error and returns
        /// null, so no further stream, tool-limit or machine-limit checks run against it.
        /// </summary>
        private static MillingGCodeSettings ValidateStream(BaseGCodeSettings settings, List<Issue> issues)
        {
            if (settings == null)
                return null;

            // The pattern both tests the type and binds the cast value used below.
            if (settings is not MillingGCodeSettings milling)
            {
                issues.Add(Error($"Connected stream is {settings.GetType().Name}, not MillingGCodeSettings."));
                return null;
            }

            if (milling.FeedRate <= 0)
                issues.Add(Error("Milling feed rate must be greater than zero."));

            if (milling.SpindleSpeed <= 0)
                issues.Add(Error("Milling spindle speed must be greater than zero."));

            // A negative safe height is only a warning, because some coordinate conventions put it
            // below zero.
            if (milling.SafeHeight < 0)
                issues.Add(Warning("Safe height is negative. Confirm this matches the machine coordinate convention."));

            if (milling.Tool == null)
                issues.Add(Warning("No endmill tool is attached to the milling stream."));

            return milling;
        }

        /// <summary>
        /// The basic tool sanity checks always run for a present tool. The RPM and feed limit
        /// checks also need the toggle and a milling stream.
        /// </summary>
        private void ValidateTool(EndmillTool tool, MillingGCodeSettings milling, List<Issue> issues)
        {
            if (tool == null)
                return;

            if (tool.Diameter <= 0)
                issues.Add(Error("Tool diameter must be greater than zero."));

            if (tool.Length <= 0)
                issues.Add(Warning("Tool length is zero or unset."));

            if (tool.FluteCount <= 0)
                issues.Add(Warning("Tool flute count is zero or unset."));

            if (!m_checkToolLimits || milling == null)
                return;

            // A null or non-positive tool limit means "no limit". For example, a stream speed of
            // 18000 with MaxRPM 12000 is an Error, while MaxRPM of 0 skips the check.
            if (tool.MaxRPM.HasValue && tool.MaxRPM.Value > 0 && milling.SpindleSpeed > tool.MaxRPM.Value)
                issues.Add(Error($"Stream spindle speed {milling.SpindleSpeed:0.###} exceeds tool max RPM {tool.MaxRPM.Value:0.###}."));

            if (tool.MaxFeed.HasValue && tool.MaxFeed.Value > 0 && milling.FeedRate > tool.MaxFeed.Value)
                issues.Add(Error($"Stream feed rate {milling.FeedRate:0.###} exceeds tool max feed {tool.MaxFeed.Value:0.###}."));
        }

        /// <summary>
        /// Treats a null or non-positive machine limit as "no limit". Being below the minimum RPM
        /// is only a Warning, while exceeding any maximum is an Error.
        /// </summary>
        private void ValidateMachine(MachineProfile machine, MillingGCodeSettings milling, List<Issue> issues)
        {
            if (machine == null)
                return;

            // This warning is outside the toggle gate, so it appears even when machine-limit
            // checks are disabled.
            if (machine.WorkAreaX <= 0 || machine.WorkAreaY <= 0 || machine.WorkAreaZ <= 0)
            {
                issues.Add(Warning("Machine profile has non-positive work area dimensions."));
            }

            if (!m_checkMachineLimits || milling == null)
                return;

            if (machine.SpindleMinRPM.HasValue && machine.SpindleMinRPM.Value > 0 && milling.SpindleSpeed < machine.SpindleMinRPM.Value)
                issues.Add(Warning($"Stream spindle speed {milling.SpindleSpeed:0.###} is below machine min RPM {machine.SpindleMinRPM.Value:0.###}."));

            if (machine.SpindleMaxRPM.HasValue && machine.SpindleMaxRPM.Value > 0 && milling.SpindleSpeed > machine.SpindleMaxRPM.Value)
                issues.Add(Error($"Stream spindle speed {milling.SpindleSpeed:0.###} exceeds machine max RPM {machine.SpindleMaxRPM.Value:0.###}."));

            if (machine.MaxFeedXY.HasValue && machine.MaxFeedXY.Value > 0 && milling.FeedRate > machine.MaxFeedXY.Value)
                issues.Add(Error($"Stream feed rate {milling.FeedRate:0.###} exceeds machine max XY feed {machine.MaxFeedXY.Value:0.###}."));

            // The plunge feed is compared against the Z feed limit, and the cutting feed against
            // the XY limit.
            if (machine.MaxFeedZ.HasValue && machine.MaxFeedZ.Value > 0 && milling.PlungeFeedRate > machine.MaxFeedZ.Value)
                issues.Add(Error($"Stream plunge feed {milling.PlungeFeedRate:0.###} exceeds machine max Z feed {machine.MaxFeedZ.Value:0.###}."));

            // Arc fitting on a machine without G2/G3 support is an Error. The coolant mismatches
            // below are only Warnings.
            if (milling.EnableArcFitting && !machine.SupportsArcs)
            {
                issues.Add(Error("Arc fitting is enabled but the machine profile does not support G2/G3 arcs."));
            }

            if (milling.CoolantState == CoolantMode.Mist && !machine.SupportsMistCoolant)
            {
                issues.Add(Warning("Mist coolant is active but the machine profile does not support mist coolant."));
            }

            if (milling.CoolantState == CoolantMode.Flood && !machine.SupportsFloodCoolant)
            {
                issues.Add(Warning("Flood coolant is active but the machine profile does not support flood coolant."));
            }
        }

        /// <summary>
        /// Compares only the job's XY extents with the work area, not its position. A job offset
        /// from the origin passes if its size fits. For example, bounds from X 100 to X 450 give a
        /// width of 350, which is an Error against WorkAreaX 300.
        /// </summary>
        private void ValidateEnvelope(BoundingBox bounds, double cutDepth, MachineProfile machine, List<Issue> issues)
        {
            if (!m_checkMachineEnvelope || machine == null || !bounds.IsValid)
                return;

            double jobX = bounds.Max.X - bounds.Min.X;
            double jobY = bounds.Max.Y - bounds.Min.Y;

            if (machine.WorkAreaX > 0 && jobX > machine.WorkAreaX)
            {
                issues.Add(Error($"Job width {jobX:0.###} exceeds machine work area X {machine.WorkAreaX:0.###}."));
            }

            if (machine.WorkAreaY > 0 && jobY > machine.WorkAreaY)
            {
                issues.Add(Error($"Job height {jobY:0.###} exceeds machine work area Y {machine.WorkAreaY:0.###}."));
            }

            // Cut depth is compared directly with WorkAreaZ. A zero depth, or an unset Z
            // dimension, skips this check.
            if (cutDepth > 0 && machine.WorkAreaZ > 0 && cutDepth > machine.WorkAreaZ)
            {
                issues.Add(Error($"Cut depth {cutDepth:0.###} exceeds machine work area Z {machine.WorkAreaZ:0.###}."));
            }
        }

        /// <summary>
        /// Runs whenever the stream carries a tool with a positive diameter, and no menu toggle
        /// disables it. Only closed curves are considered, using the smaller of their XY box width
        /// and height.
        /// </summary>
        private static void ValidateGeometryAgainstTool(
            IReadOnlyList<Curve> curves,
            EndmillTool tool,
            double tolerance,
            List<Issue> issues)
        {
            if (tool == null || tool.Diameter <= 0)
                return;

            int tinyClosedCount = 0;

            foreach (var curve in curves)
            {
                if (!curve.IsClosed)
                    continue;

                // The true argument asks for an accurate box rather than a fast, looser estimate.
                var b = curve.GetBoundingBox(true);
                if (!b.IsValid)
                    continue;

                double dimension = Math.Min(
                    b.Max.X - b.Min.X,
                    b.Max.Y - b.Min.Y);

                // The tolerance acts as slack. With tool diameter 6 and tolerance 0.01, a closed
                // curve 5.995 wide gives 6.005 and is not flagged. One 5.9 wide gives 5.91, which
                // is below 6, and is counted.
                if (dimension + tolerance < tool.Diameter)
                    tinyClosedCount++;
            }

            if (tinyClosedCount > 0)
            {
                issues.Add(Warning($"{tinyClosedCount} closed curve(s) have an XY bounding dimension smaller than the tool diameter."));
            }
        }


        /// <summary>
        /// Creative toolpath generators may attach metadata to milling curves.
        /// This validation does not alter geometry; it only reports useful diagnostics.
        /// </summary>
        private static void ValidateCreativeMillingMetadata(
            IReadOnlyList<Curve> curves,
            double tolerance,
            List<Issue> issues)
        {
            // Each curve can raise several of these counters. They are turned into issues only
            // after the loop.
            int creativeCount = 0;
            int invalidFeedScaleCount = 0;
            int invalidDepthScaleCount = 0;
            int invalidStepOverCount = 0;
            int surfaceProjectedCount = 0;
            int extremelyShortCreativePaths = 0;
            int missingCutZCount = 0;
            int depthScaleCount = 0;

            // Mark types are grouped without regard to case, so "Pocket" and "pocket" fall into
            // one group.
            var markTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var curve in curves)
            {
                string markType = MillingCurveMetadata.ReadString(curve, "MillingMarkType");
                // A curve counts as creative if any of these five keys is present. StepOverScale
                // alone does not qualify, so its check below runs only on curves already flagged
                // by another key.
                bool hasCreativeMetadata =
                    !string.IsNullOrWhiteSpace(markType) ||
                    MillingCurveMetadata.ReadDouble(curve, "FeedScale").HasValue ||
                    MillingCurveMetadata.ReadDouble(curve, "DepthScale").HasValue ||
                    MillingCurveMetadata.ReadDouble(curve, "CutZ").HasValue ||
                    MillingCurveMetadata.ReadBool(curve, "SurfaceProjected").HasValue;

                if (!hasCreativeMetadata)
                    continue;

                creativeCount++;

                // Curves flagged by other keys but lacking a mark type are grouped under
                // "(unset)".
                string key = markType ?? "(unset)";
                if (!markTypes.ContainsKey(key))
                    markTypes[key] = 0;
                markTypes[key]++;

                // A missing FeedScale defaults to 1.0, so only a present, non-positive value is
                // counted.
                double feedScale = MillingCurveMetadata.ReadDouble(curve, "FeedScale") ?? 1.0;
                if (feedScale <= 0)
                    invalidFeedScaleCount++;

                double depthScale = MillingCurveMetadata.ReadDouble(curve, "DepthScale") ?? 1.0;
                if (depthScale <= 0)
                    invalidDepthScaleCount++;

                double? stepOverScale = MillingCurveMetadata.ReadDouble(curve, "StepOverScale");
                if (stepOverScale.HasValue && stepOverScale.Value <= 0)
                    invalidStepOverCount++;

                bool projected = MillingCurveMetadata.ReadBool(curve, "SurfaceProjected") ?? false;
                if (projected)
                    surfaceProjectedCount++;

                // The threshold is five times the tolerance. With tolerance 0.01, any creative
                // path of length 0.05 or less is counted.
                if (curve.GetLength() <= tolerance * 5.0)
                    extremelyShortCreativePaths++;

                double? cutZ = MillingCurveMetadata.ReadDouble(curve, "CutZ");
                // A missing CutZ is counted only for paths that are not surface-projected.
                if (!cutZ.HasValue && !projected)
                    missingCutZCount++;

                // Counts any DepthScale that differs from 1 by more than 1e-9, with a missing
                // value treated as 1. For example, 0.5 is counted, while 1.0000000001 is not.
                if (Math.Abs((MillingCurveMetadata.ReadDouble(curve, "DepthScale") ?? 1.0) - 1.0) > 1e-9)
                    depthScaleCount++;
            }

            // Without creative curves nothing is reported, not even the summary warning.
            if (creativeCount == 0)
                return;

            // This summary line is itself a Warning. Any creative metadata therefore makes the
            // best possible status "Valid with warnings".
            issues.Add(Warning(
                $"{creativeCount} curve(s) carry creative milling metadata across {markTypes.Count} mark type group(s)."));

            if (invalidFeedScaleCount > 0)
                issues.Add(Error($"{invalidFeedScaleCount} creative milling path(s) have non-positive FeedScale metadata."));

            if (invalidDepthScaleCount > 0)
                issues.Add(Error($"{invalidDepthScaleCount} creative milling path(s) have non-positive DepthScale metadata."));

            if (invalidStepOverCount > 0)
                issues.Add(Error($"{invalidStepOverCount} creative milling path(s) have non-positive StepOverScale metadata."));

            if (surfaceProjectedCount > 0)
                issues.Add(Warning($"{surfaceProjectedCount} surface-projected path(s) found. Verify machine kinematics, cutter clearance, and safe Z moves before generating code."));

            if (depthScaleCount > 0)
                issues.Add(Warning($"{depthScaleCount} creative milling path(s) use DepthScale. Writer applies it relative to DepthReferenceZ metadata, defaulting to Z=0 when unset."));

            if (extremelyShortCreativePaths > 0)
                issues.Add(Warning($"{extremelyShortCreativePaths} creative milling path(s) are very short relative to tolerance and may cause stuttery motion or excessive G-code."));

            if (missingCutZCount > 0)
                issues.Add(Warning($"{missingCutZCount} creative milling path(s) are not surface-projected and do not carry CutZ metadata. Their existing curve Z values will be used."));

            // Above 500 creative paths a volume warning is added, regardless of path length.
            if (creativeCount > 500)
                issues.Add(Warning($"{creativeCount} metadata-rich milling paths may generate heavy G-code. Consider composing/sorting and checking controller buffer limits."));
        }

        /// <summary>
        /// Converts the collected issues and counts into the runtime message and the six outputs.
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
            double totalLength,
            double cutDepth,
            MachineProfile machine,
            EndmillTool tool)
        {
            // Only Error-level issues decide Valid. Warnings lower the status text and runtime
            // message but never make the job invalid.
            int errorCount = issues.Count(issue => issue.Level == IssueLevel.Error);
            int warningCount = issues.Count(issue => issue.Level == IssueLevel.Warning);
            bool valid = errorCount == 0;

            // Exactly one runtime message is added, at the most severe level present, or a Remark
            // when the list is empty.
            if (errorCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Milling job validation found {errorCount} error(s).");
            else if (warningCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Milling job validation found {warningCount} warning(s).");
            else
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Milling job validation passed.");

            // Each line reads as the level name followed by the message, for example "Error:
            // Milling feed rate must be greater than zero.".
            var issueLines = issues
                .Select(issue => $"{issue.Level}: {issue.Message}")
                .ToList();

            // The Issues output is never an empty list.
            if (issueLines.Count == 0)
                issueLines.Add("OK: No issues found.");

            DA.SetData(0, valid);
            DA.SetDataList(1, issueLines);
            DA.SetData(2, BuildBoundsRectangle(bounds));
            DA.SetData(3, closedCount);
            DA.SetData(4, openCount);
            DA.SetData(5, BuildSummary(
                suppliedCount,
                validCount,
                closedCount,
                openCount,
                invalidCount,
                totalLength,
                cutDepth,
                bounds,
                errorCount,
                warningCount,
                machine,
                tool));
        }

        /// <summary>
        /// The first valid box seeds the result and later ones are unioned into it. Curves whose
        /// box is invalid are skipped.
        /// </summary>
        private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
        {
            bool first = true;
            var combined = BoundingBox.Empty;

            foreach (var curve in curves)
            {
                var current = curve.GetBoundingBox(true);
                if (!current.IsValid)
                    continue;

                if (first)
                {
                    combined = current;
                    first = false;
                }
                else
                {
                    combined.Union(current);
                }
            }

            // Returns Empty when no curve contributed, which callers detect through IsValid.
            return first ? BoundingBox.Empty : combined;
        }

        /// <summary>
        /// Projects the bounds onto World XY and drops Z. It returns Rectangle3d.Unset when there
        /// are no valid bounds.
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

        private static string BuildSummary(
            int suppliedCount,
            int validCount,
            int closedCount,
            int openCount,
            int invalidCount,
            double totalLength,
            double cutDepth,
            BoundingBox bounds,
            int errors,
            int warnings,
            MachineProfile machine,
            EndmillTool tool)
        {
            // Reports XY width by height, for example "350 x 120". It shows "Unset" when no valid
            // bounds exist.
            string boundsText = bounds.IsValid
                ? $"{bounds.Max.X - bounds.Min.X:0.###} x {bounds.Max.Y - bounds.Min.Y:0.###}"
                : "Unset";

            // A three-way status: any error gives "Invalid", warnings alone give "Valid with
            // warnings", otherwise "Valid".
            string status = errors > 0 ? "Invalid" : warnings > 0 ? "Valid with warnings" : "Valid";

            return $"Status: {status}\n" +
                   $"Curves: {validCount} valid / {suppliedCount} supplied\n" +
                   $"Closed/Open: {closedCount} / {openCount}\n" +
                   $"Invalid Skipped: {invalidCount}\n" +
                   $"Total Length: {totalLength:0.###}\n" +
                   $"Job Size XY: {boundsText}\n" +
                   $"Cut Depth: {(cutDepth > 0 ? cutDepth.ToString("0.###") : "Unchecked")}\n" +
                   $"Machine: {(machine == null ? "Unset" : machine.Name)}\n" +
                   $"Tool: {(tool != null ? $"{tool.Name ?? "Endmill"} D{tool.Diameter:0.###}" : "Unset")}\n" +
                   $"Errors: {errors}\n" +
                   $"Warnings: {warnings}";
        }

        /// <summary>
        /// Shorthand constructors used by every validator to append issues.
        /// </summary>
        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        /// <summary>
        /// Only two issue levels exist. The passing Remark in Emit is a runtime message, not an
        /// issue.
        /// </summary>
        private enum IssueLevel
        {
            Error,
            Warning
        }

        /// <summary>
        /// An immutable pair of severity and text, collected in order in the shared issue list.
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
        /// Grasshopper uses this GUID to identify the component in saved files, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A7D34DB4-5122-4C0C-B0A3-5516CB8F77C0");

        /// <summary>
        /// The icon is loaded by file name through IconLoader.
        /// </summary>
        protected override Bitmap Icon => IconLoader.Load("AlertBoldYellow.png");
    }
}
