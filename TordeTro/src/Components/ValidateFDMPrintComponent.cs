/*
 * Checks a list of FDM toolpath curves, and optionally a printing settings stream, before G-code
 * is generated, and reports errors, warnings, the XY bounds, estimated volumetric flow and a text
 * summary. SolveInstance reads the inputs, ValidateStream checks the stream's own values, and a
 * loop over the curves counts valid, closed and open paths while AnalyzePathMetadata reads
 * per-curve user-dictionary overrides and estimates flow against the stream's limit. The combined
 * bounds of the valid curves are then checked against the optional build sizes, and Emit turns the
 * collected issues into one runtime message, the outputs and the summary. Four menu toggles, held
 * in fields and saved with the document through Write and Read, switch individual checks on or
 * off; each toggle records an undo step and re-solves the component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro.Components
{
    public class ValidateFDMPrintComponent : GH_Component
    {
        /// <summary>
        /// Only Error-level issues make the Valid output false; warnings only raise the runtime
        /// message level and change the summary status.
        /// </summary>
        private enum IssueLevel
        {
            Error,
            Warning
        }

        /// <summary>
        /// Issues keep the order in which they were added, and Emit writes each one out as "Level:
        /// Message".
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
        /// When false, AnalyzePathMetadata returns before estimating flow, so MaxV stays 0 and
        /// Nover stays 0.
        /// </summary>
        private bool m_checkVolumetric = true;
        private bool m_warnOpenPaths = false;
        private bool m_checkBuildPlate = true;
        /// <summary>
        /// This flag only controls whether the non-positive metadata error is reported. The
        /// counting happens regardless, and a curve with a non-positive value still skips the flow
        /// estimate.
        /// </summary>
        private bool m_checkMetadata = true;

        public ValidateFDMPrintComponent()
            : base(
                "Validate FDM Print",
                "ValidateFDM",
                "Checks FDM stream settings, annotated toolpaths, volumetric flow, and optional build-plate fit before G-code generation.",
                "TordeTro",
                "FDM"
            )
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Toolpaths", "TP", "FDM toolpath curves to validate.", GH_ParamAccess.list);
            p.AddParameter(new Param_GCodeSettings(), "FDM Stream", "FS", "Optional FDM stream to validate against.", GH_ParamAccess.item);
            // Without a stream, printing stays null, so no per-curve metadata or flow analysis
            // runs and the summary shows Material and Nozzle/Layer/Width as Unset.
            p[1].Optional = true;
            // Each build axis is checked on its own. A value of 0 or less skips only that axis in
            // ValidateBuildVolume and shows that axis as "unchecked" in the summary.
            p.AddNumberParameter("Build Size X", "BX", "Optional build plate size X. Use 0 to skip X/Y fit check.", GH_ParamAccess.item, 0.0);
            p[2].Optional = true;
            p.AddNumberParameter("Build Size Y", "BY", "Optional build plate size Y. Use 0 to skip X/Y fit check.", GH_ParamAccess.item, 0.0);
            p[3].Optional = true;
            p.AddNumberParameter("Build Size Z", "BZ", "Optional build volume Z. Use 0 to skip Z fit check.", GH_ParamAccess.item, 0.0);
            p[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Valid", "V", "True when no error-level issues were found.", GH_ParamAccess.item);
            p.AddTextParameter("Issues", "I", "Validation issues and warnings.", GH_ParamAccess.list);
            p.AddRectangleParameter("Bounds", "B", "XY bounds of valid toolpaths.", GH_ParamAccess.item);
            p.AddNumberParameter("Max Volumetric", "MaxV", "Maximum observed volumetric flow in mm^3/s.", GH_ParamAccess.item);
            p.AddIntegerParameter("Over Limit Count", "Nover", "Number of estimated segments above the stream volumetric limit.", GH_ParamAccess.item);
            p.AddTextParameter("Summary", "S", "Readable FDM validation summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            GH_GCodeSettings streamWrapper = null;
            double buildX = 0.0;
            double buildY = 0.0;
            double buildZ = 0.0;

            // If the toolpath list cannot be read, the solve ends here and no outputs are set.
            if (!DA.GetDataList(0, curves)) return;
            DA.GetData(1, ref streamWrapper);
            DA.GetData(2, ref buildX);
            DA.GetData(3, ref buildY);
            DA.GetData(4, ref buildZ);

            var issues = new List<Issue>();
            // A missing stream gives null here with no issue. A stream of another settings type
            // adds an error and also yields null.
            PrintingGCodeSettings printing = ValidateStream(streamWrapper?.Value, issues);
            // With no active Rhino document, a 0.01 tolerance is used. It only affects the
            // polyline approximation in EstimateSegmentCount.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var validCurves = new List<Curve>();
            int skippedInvalid = 0;
            int closedCount = 0;
            int openCount = 0;
            int metadataOverrideCount = 0;
            int nonPositiveMetadataCount = 0;
            double totalLength = 0.0;
            double maxObservedVolumetric = 0.0;
            int overLimitCount = 0;

            foreach (Curve curve in curves)
            {
                // Null or invalid curves are counted but excluded from length, closed/open counts,
                // metadata analysis and bounds.
                if (curve == null || !curve.IsValid)
                {
                    skippedInvalid++;
                    continue;
                }

                validCurves.Add(curve);
                totalLength += curve.GetLength();

                if (curve.IsClosed) closedCount++;
                else openCount++;

                if (printing != null)
                {
                    // The four counters are passed by ref so that each curve adds to totals shared
                    // across the whole loop.
                    AnalyzePathMetadata(curve, printing, tolerance, ref metadataOverrideCount, ref nonPositiveMetadataCount, ref maxObservedVolumetric, ref overLimitCount);
                }
            }

            if (curves.Count == 0)
            {
                issues.Add(Error("No FDM toolpaths were supplied."));
            }

            if (skippedInvalid > 0)
            {
                issues.Add(Warning($"{skippedInvalid} invalid toolpath(s) will be skipped."));
            }

            // This check is separate from the empty-input check, so it fires only when curves were
            // supplied but every one of them failed validation.
            if (validCurves.Count == 0 && curves.Count > 0)
            {
                issues.Add(Error("No valid FDM toolpaths were found."));
            }

            if (m_warnOpenPaths && openCount > 0)
            {
                issues.Add(Warning($"{openCount} open toolpath(s) found. This is common for infill/travel, but check if closed perimeters were expected."));
            }

            if (m_checkMetadata && nonPositiveMetadataCount > 0)
            {
                issues.Add(Error($"{nonPositiveMetadataCount} path metadata value(s) for LayerHeight, LineWidth, SpeedScale, or FlowScale are zero or negative."));
            }

            // overLimitCount is only incremented while volumetric checking is on, so this warning
            // appears only when at least one curve's estimate exceeded its limit.
            if (printing != null && m_checkVolumetric && overLimitCount > 0)
            {
                issues.Add(Warning($"{overLimitCount} estimated segment(s) exceed the effective volumetric limit."));
            }

            // Only valid curves contribute to the bounds. If none do, the result is invalid, so
            // the build-volume check is skipped and the Bounds output becomes Rectangle3d.Unset.
            BoundingBox bounds = ComputeBounds(validCurves);
            ValidateBuildVolume(bounds, buildX, buildY, buildZ, issues);

            Emit(DA, issues, bounds, curves.Count, validCurves.Count, closedCount, openCount, skippedInvalid, metadataOverrideCount, totalLength, printing, maxObservedVolumetric, overLimitCount, buildX, buildY, buildZ);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Check Volumetric", ToggleCheckVolumetric, true, m_checkVolumetric).ToolTipText = "Warn when estimated flow exceeds the stream volumetric limit.";
            Menu_AppendItem(menu, "Warn Open Paths", ToggleWarnOpenPaths, true, m_warnOpenPaths).ToolTipText = "Warn when open paths are present.";
            Menu_AppendItem(menu, "Check Build Plate", ToggleCheckBuildPlate, true, m_checkBuildPlate).ToolTipText = "Check XY/Z bounds against supplied build size values.";
            Menu_AppendItem(menu, "Check Metadata", ToggleCheckMetadata, true, m_checkMetadata).ToolTipText = "Validate per-curve FDM metadata values.";
        }

        private void ToggleCheckVolumetric(object sender, EventArgs e) => Toggle(ref m_checkVolumetric, "Toggle Check Volumetric");
        private void ToggleWarnOpenPaths(object sender, EventArgs e) => Toggle(ref m_warnOpenPaths, "Toggle Warn Open Paths");
        private void ToggleCheckBuildPlate(object sender, EventArgs e) => Toggle(ref m_checkBuildPlate, "Toggle Check Build Plate");
        private void ToggleCheckMetadata(object sender, EventArgs e) => Toggle(ref m_checkMetadata, "Toggle Check Metadata");

        /// <summary>
        /// The undo event is recorded before the flag flips so that undo restores the previous
        /// value. ExpireSolution(true) then recomputes the outputs with the new setting.
        /// </summary>
        private void Toggle(ref bool value, string undoName)
        {
            RecordUndoEvent(undoName);
            value = !value;
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("CheckVolumetric", m_checkVolumetric);
            writer.SetBoolean("WarnOpenPaths", m_warnOpenPaths);
            writer.SetBoolean("CheckBuildPlate", m_checkBuildPlate);
            writer.SetBoolean("CheckMetadata", m_checkMetadata);
            return base.Write(writer);
        }

        /// <summary>
        /// Each key is read only if it exists, so files saved without a key keep that field's
        /// default.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("CheckVolumetric")) m_checkVolumetric = reader.GetBoolean("CheckVolumetric");
            if (reader.ItemExists("WarnOpenPaths")) m_warnOpenPaths = reader.GetBoolean("WarnOpenPaths");
            if (reader.ItemExists("CheckBuildPlate")) m_checkBuildPlate = reader.GetBoolean("CheckBuildPlate");
            if (reader.ItemExists("CheckMetadata")) m_checkMetadata = reader.GetBoolean("CheckMetadata");
            return base.Read(reader);
        }

        /// <summary>
        /// The stream is returned even when errors were added, so per-curve analysis still runs
        /// against it. A null stream is not an issue, because the input is optional.
        /// </summary>
        private static PrintingGCodeSettings ValidateStream(BaseGCodeSettings settings, List<Issue> issues)
        {
            if (settings == null)
            {
                return null;
            }

            if (!(settings is PrintingGCodeSettings printing))
            {
                issues.Add(Error("Connected stream is " + settings.GetType().Name + ", not PrintingGCodeSettings."));
                return null;
            }

            if (printing.FeedRate <= 0.0) issues.Add(Error("FDM feed rate must be greater than zero."));
            if (printing.FilamentDiameter <= 0.0) issues.Add(Error("Filament diameter must be greater than zero."));
            if (printing.NozzleDiameter <= 0.0) issues.Add(Error("Nozzle diameter must be greater than zero."));
            if (printing.LayerHeight <= 0.0) issues.Add(Error("Layer height must be greater than zero."));
            // Both layer-height warnings can fire together. With a 0.4 nozzle, a 0.36 layer
            // exceeds only the 80% threshold of 0.32, while a 0.45 layer exceeds both thresholds
            // and adds two warnings.
            if (printing.LayerHeight > printing.NozzleDiameter) issues.Add(Warning("Layer height is larger than nozzle diameter."));
            if (printing.LayerHeight > printing.NozzleDiameter * 0.80) issues.Add(Warning("Layer height is above 80% of nozzle diameter."));
            // With a 0.4 nozzle, an effective line width below 0.3 or above 0.8 adds a warning.
            if (printing.EffectiveLineWidth() < printing.NozzleDiameter * 0.75) issues.Add(Warning("Effective line width is unusually narrow for the nozzle."));
            if (printing.EffectiveLineWidth() > printing.NozzleDiameter * 2.0) issues.Add(Warning("Effective line width is more than 2x nozzle diameter."));
            if (printing.FlowMultiplier <= 0.0) issues.Add(Error("Flow multiplier must be greater than zero."));
            if (printing.ExtruderTemp <= 0.0) issues.Add(Warning("Extruder temperature is zero or below."));
            if (printing.BedTemp < 0.0) issues.Add(Error("Bed temperature cannot be negative."));
            if (printing.EnableRetraction && printing.RetractionLength <= 0.0) issues.Add(Warning("Retraction is enabled but retraction length is zero or below."));
            if (printing.EnableArcFittingFDM && printing.ArcFitToleranceFDM <= 0.0) issues.Add(Error("FDM arc fitting is enabled but arc tolerance is not greater than zero."));

            return printing;
        }

        /// <summary>
        /// Any readable override key on the curve, including LocalVolumetricCapacity, counts the
        /// curve once as overridden. Missing values fall back to the stream, and the speed and flow
        /// scales fall back to 1. Flow is one constant estimate per curve, so a curve is either
        /// entirely within its limit or entirely over it.
        /// </summary>
        private void AnalyzePathMetadata(Curve curve, PrintingGCodeSettings settings, double tolerance, ref int metadataOverrideCount, ref int nonPositiveMetadataCount, ref double maxObservedVolumetric, ref int overLimitCount)
        {
            double? localLayerHeight = ReadUserDouble(curve, "LayerHeight");
            double? localLineWidth = ReadUserDouble(curve, "LineWidth");
            double? localSpeedScale = ReadUserDouble(curve, "SpeedScale");
            double? localFlowScale = ReadUserDouble(curve, "FlowScale");
            double? localVolumetric = ReadUserDouble(curve, "LocalVolumetricCapacity");

            if (localLayerHeight.HasValue || localLineWidth.HasValue || localSpeedScale.HasValue || localFlowScale.HasValue || localVolumetric.HasValue)
            {
                metadataOverrideCount++;
            }

            // When no local LayerHeight is set, the stream's own LayerHeight is used. A
            // non-positive stream value therefore also counts here once per curve, on top of the
            // stream error.
            double layerHeight = localLayerHeight ?? settings.LayerHeight;
            double lineWidth = localLineWidth ?? settings.EffectiveLineWidth();
            double speedScale = localSpeedScale ?? 1.0;
            double flowScale = localFlowScale ?? 1.0;

            // A curve with any non-positive effective value is counted once and gets no flow
            // estimate, so it cannot raise MaxV or Nover.
            if (layerHeight <= 0.0 || lineWidth <= 0.0 || speedScale <= 0.0 || flowScale <= 0.0)
            {
                nonPositiveMetadataCount++;
                return;
            }

            if (!m_checkVolumetric)
            {
                return;
            }

            double volumetricLimit = settings.GetEffectiveMaxVolumetricRate();
            // A positive local capacity can only tighten a positive stream limit. For example, a
            // stream limit of 15 with a local 10 gives 10, a stream limit of 0 with a local 10
            // gives 10, and a local value of 0 or less is ignored.
            if (localVolumetric.HasValue && localVolumetric.Value > 0.0)
            {
                volumetricLimit = volumetricLimit > 0.0 ? Math.Min(volumetricLimit, localVolumetric.Value) : localVolumetric.Value;
            }

            double estimatedSpeed = settings.FeedRate * speedScale;
            // FeedRate is divided by 60 to give a per-second speed. For example, a 0.2 layer, 0.45
            // width, 3000 feed rate and all scales at 1 give 0.2 * 0.45 * 50 = 4.5 mm^3/s.
            double estimatedVolumetric = layerHeight * lineWidth * (estimatedSpeed / 60.0) * flowScale * settings.FlowMultiplier;
            // The maximum is tracked over every analysed curve, including curves that stay under
            // their limit.
            maxObservedVolumetric = Math.Max(maxObservedVolumetric, estimatedVolumetric);

            // A limit of 0 or less means there is no limit. The tiny epsilon keeps an estimate
            // exactly equal to the limit from being flagged through rounding.
            if (volumetricLimit > 0.0 && estimatedVolumetric > volumetricLimit + 0.000000001)
            {
                int estimatedSegmentCount = EstimateSegmentCount(curve, tolerance);
                // Every estimated segment of an over-limit curve is counted, with at least 1 per
                // curve. A straight line curve therefore adds 1.
                overLimitCount += Math.Max(1, estimatedSegmentCount);
            }
        }

        /// <summary>
        /// Only extents are compared, not position. For example, a print spanning X from 100 to 300
        /// has a width of 200 and passes against a build size X of 220.
        /// </summary>
        private void ValidateBuildVolume(BoundingBox bounds, double buildX, double buildY, double buildZ, List<Issue> issues)
        {
            if (!m_checkBuildPlate || !bounds.IsValid)
            {
                return;
            }

            double width = bounds.Max.X - bounds.Min.X;
            double depth = bounds.Max.Y - bounds.Min.Y;
            double height = bounds.Max.Z - bounds.Min.Z;

            if (buildX > 0.0 && width > buildX)
            {
                issues.Add(Error($"Print width {width:0.###} exceeds build size X {buildX:0.###}."));
            }

            if (buildY > 0.0 && depth > buildY)
            {
                issues.Add(Error($"Print depth {depth:0.###} exceeds build size Y {buildY:0.###}."));
            }

            if (buildZ > 0.0 && height > buildZ)
            {
                issues.Add(Error($"Print height {height:0.###} exceeds build size Z {buildZ:0.###}."));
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
            int metadataOverrideCount,
            double totalLength,
            PrintingGCodeSettings settings,
            double maxObservedVolumetric,
            int overLimitCount,
            double buildX,
            double buildY,
            double buildZ)
        {
            // Validity depends only on the error count; warnings never make Valid false.
            int errors = issues.Count(issue => issue.Level == IssueLevel.Error);
            int warnings = issues.Count(issue => issue.Level == IssueLevel.Warning);
            bool valid = errors == 0;

            // Only one runtime message is added, at the most severe level present: error, then
            // warning, then a passing remark.
            if (errors > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"FDM validation found {errors} error(s).");
            }
            else if (warnings > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"FDM validation found {warnings} warning(s).");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "FDM validation passed.");
            }

            var issueStrings = issues
                .Select(issue => $"{issue.Level}: {issue.Message}")
                .ToList();

            // A placeholder line keeps the Issues output from being empty when no issues were
            // found.
            if (issueStrings.Count == 0)
            {
                issueStrings.Add("OK: No issues found.");
            }

            DA.SetData(0, valid);
            DA.SetDataList(1, issueStrings);
            DA.SetData(2, BuildBoundsRectangle(bounds));
            DA.SetData(3, maxObservedVolumetric);
            DA.SetData(4, overLimitCount);
            DA.SetData(5, BuildSummary(suppliedCount, validCount, closedCount, openCount, invalidCount, metadataOverrideCount, totalLength, bounds, settings, maxObservedVolumetric, overLimitCount, errors, warnings, buildX, buildY, buildZ));
        }

        /// <summary>
        /// The curve is approximated as a polyline using the model tolerance and a 1-degree angle
        /// tolerance, with no edge-length limits, and the segment count is the point count minus
        /// one. If the conversion fails or throws, 1 is returned.
        /// </summary>
        private static int EstimateSegmentCount(Curve curve, double tolerance)
        {
            try
            {
                PolylineCurve polyline = curve.ToPolyline(tolerance, RhinoMath.ToRadians(1.0), 0.0, double.MaxValue);
                if (polyline != null && polyline.TryGetPolyline(out Polyline path))
                {
                    return Math.Max(0, path.Count - 1);
                }
            }
            catch
            {
            }

            return 1;
        }

        /// <summary>
        /// Double, float and int values are accepted, as are strings that double.TryParse can parse
        /// with the current culture. Any other type, a missing key or an exception returns null,
        /// and the caller treats that the same as an absent override.
        /// </summary>
        private static double? ReadUserDouble(Curve curve, string key)
        {
            try
            {
                ArchivableDictionary dict = curve.UserDictionary;
                if (dict != null && dict.ContainsKey(key))
                {
                    object value = dict[key];
                    if (value is double) return (double)value;
                    if (value is float) return (float)value;
                    if (value is int) return (int)value;
                    if (value is string str && double.TryParse(str, out double parsed)) return parsed;
                }
            }
            catch
            {
            }

            return null;
        }

        private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
        {
            // This flag tracks whether a valid box has been seen yet, so the first valid curve box
            // replaces the empty starting box instead of being unioned with it.
            bool first = false;
            BoundingBox bounds = BoundingBox.Empty;

            foreach (Curve curve in curves)
            {
                // Passing true requests an accurate, tight bounding box rather than a quick
                // estimate.
                BoundingBox curveBounds = curve.GetBoundingBox(true);
                if (!curveBounds.IsValid) continue;

                if (!first)
                {
                    bounds = curveBounds;
                    first = true;
                }
                else
                {
                    bounds.Union(curveBounds);
                }
            }

            return first ? bounds : BoundingBox.Empty;
        }

        /// <summary>
        /// The rectangle lies on World XY and uses only the X and Y extents; the Z extent appears
        /// only in the summary text.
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
            int metadataOverrideCount,
            double totalLength,
            BoundingBox bounds,
            PrintingGCodeSettings settings,
            double maxObservedVolumetric,
            int overLimitCount,
            int errors,
            int warnings,
            double buildX,
            double buildY,
            double buildZ)
        {
            // Status has three levels: any error gives "Invalid", otherwise any warning gives
            // "Valid with warnings", and otherwise "Valid".
            string status = errors > 0 ? "Invalid" : warnings > 0 ? "Valid with warnings" : "Valid";
            string boundsText = bounds.IsValid
                ? $"{bounds.Max.X - bounds.Min.X:0.###} x {bounds.Max.Y - bounds.Min.Y:0.###} x {bounds.Max.Z - bounds.Min.Z:0.###}"
                : "Unset";

            // The build sizes are printed whether or not the Check Build Plate toggle is on. Only
            // when all three are 0 or less does the whole entry read "Unchecked"; otherwise each
            // axis that is 0 or less shows as "unchecked".
            string buildText = buildX <= 0.0 && buildY <= 0.0 && buildZ <= 0.0
                ? "Unchecked"
                : $"{(buildX > 0.0 ? buildX.ToString("0.###") : "unchecked")} x {(buildY > 0.0 ? buildY.ToString("0.###") : "unchecked")} x {(buildZ > 0.0 ? buildZ.ToString("0.###") : "unchecked")}";

            return
                $"Status: {status}\n" +
                $"Toolpaths: {validCount} valid / {suppliedCount} supplied\n" +
                $"Closed/Open: {closedCount} / {openCount}\n" +
                $"Invalid Skipped: {invalidCount}\n" +
                $"Metadata Overrides: {metadataOverrideCount}\n" +
                $"Total Length: {totalLength:0.###}\n" +
                $"Print Size XYZ: {boundsText}\n" +
                $"Build Size XYZ: {buildText}\n" +
                $"Material: {(settings == null ? "Unset" : settings.Material.ToString())}\n" +
                $"Nozzle/Layer/Width: {(settings == null ? "Unset" : $"{settings.NozzleDiameter:0.###} / {settings.LayerHeight:0.###} / {settings.EffectiveLineWidth():0.###}")}\n" +
                $"Max Volumetric Observed: {maxObservedVolumetric:0.###}\n" +
                $"Over Limit Segments: {overLimitCount}\n" +
                $"Errors: {errors}\n" +
                $"Warnings: {warnings}";
        }

        private static Issue Error(string message) => new Issue(IssueLevel.Error, message);
        private static Issue Warning(string message) => new Issue(IssueLevel.Warning, message);

        /// <summary>
        /// Grasshopper uses this GUID to find the component in saved definitions, so changing it
        /// stops existing files from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("BD164DA9-455B-4BB4-9B10-583C46ADDB16");
        protected override Bitmap Icon => IconLoader.Load("AlertBold.png");
    }
}
