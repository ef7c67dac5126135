/*
 * Checks a list of laser curves, and optionally a connected laser stream and a machine work area,
 * before DXF export or G-code generation, then reports what it found. SolveInstance reads the
 * inputs and walks the curves once. On that pass it counts invalid curves, curves with no
 * operation metadata and open cut-like curves, and it collects each layer's colours and
 * lineweights and the total length. Those counts become Issue entries, followed by the stream
 * checks in ValidateStream and the work-envelope checks against the combined bounds. Emit then
 * turns the issues into a runtime message, text lists, a bounds rectangle and a summary. The job
 * counts as valid only when no Error-level issue exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using GH = Grasshopper.Kernel;
using TordeTro.Helpers;

namespace TordeTro.Components;

/// <summary>
/// Grasshopper component in the "TordeTro" tab, "Laser" panel; each solve recomputes everything
/// from the current inputs and keeps no state between runs.
/// </summary>
public class ValidateLaserJobComponent : GH.GH_Component
{
    public ValidateLaserJobComponent()
        : base(
            "Validate Laser Job",
            "ValidateLaser",
            "Checks laser curves, operation metadata, stream settings, and work envelope fit before DXF export or G-code generation.",
            "TordeTro",
            "Laser")
    {
    }

    public override GH.GH_Exposure Exposure => GH.GH_Exposure.primary;

    protected override void RegisterInputParams(GH.GH_Component.GH_InputParamManager p)
    {
        p.AddCurveParameter("Curves", "C", "Laser curves to validate.", GH.GH_ParamAccess.list);
        p.AddParameter(new Param_GCodeSettings(), "Laser Stream", "LS", "Optional laser stream to validate against.", GH.GH_ParamAccess.item);
        // The indices used with p[...] and later with DA.GetData follow registration order, so
        // inserting a parameter shifts every index in SolveInstance and Emit.
        p[1].Optional = true;
        p.AddNumberParameter("Work Area X", "WX", "Optional machine work area X. Use 0 to skip envelope check.", GH.GH_ParamAccess.item, 0.0);
        p[2].Optional = true;
        p.AddNumberParameter("Work Area Y", "WY", "Optional machine work area Y. Use 0 to skip envelope check.", GH.GH_ParamAccess.item, 0.0);
        p[3].Optional = true;
        // The prefix has a default but is not marked optional, and SolveInstance stops without
        // output if it cannot be read.
        p.AddTextParameter("Default Layer Prefix", "P", "Prefix used when a curve does not specify an export layer.", GH.GH_ParamAccess.item, "Laser");
    }

    protected override void RegisterOutputParams(GH.GH_Component.GH_OutputParamManager p)
    {
        // Output order fixes the indices 0 to 5 that Emit writes with SetData and SetDataList.
        p.AddBooleanParameter("Valid", "V", "True when no error-level issues were found.", GH.GH_ParamAccess.item);
        p.AddTextParameter("Issues", "I", "Validation issues and warnings.", GH.GH_ParamAccess.list);
        p.AddRectangleParameter("Bounds", "B", "XY bounds of valid laser curves.", GH.GH_ParamAccess.item);
        p.AddTextParameter("Operations", "Op", "Operation count summary.", GH.GH_ParamAccess.list);
        p.AddTextParameter("Layers", "L", "Layer count summary.", GH.GH_ParamAccess.list);
        p.AddTextParameter("Summary", "S", "Readable validation summary.", GH.GH_ParamAccess.item);
    }

    protected override void SolveInstance(GH.IGH_DataAccess DA)
    {
        var curves = new List<Curve>();
        GH_GCodeSettings? laserStream = null;
        double workAreaX = 0.0;
        double workAreaY = 0.0;
        string defaultLayerPrefix = "Laser";

        // If the curve list cannot be read the component returns early and sets no outputs.
        if (!DA.GetDataList(0, curves))
        {
            return;
        }

        // Return values are ignored here: a missing stream stays null and a missing work area
        // stays 0, which turns the envelope check off.
        DA.GetData(1, ref laserStream);
        DA.GetData(2, ref workAreaX);
        DA.GetData(3, ref workAreaY);
        if (!DA.GetData(4, ref defaultLayerPrefix))
        {
            return;
        }

        // A blank or whitespace prefix falls back to "Laser" rather than producing unnamed layers.
        if (string.IsNullOrWhiteSpace(defaultLayerPrefix))
        {
            defaultLayerPrefix = "Laser";
        }

        // The model tolerance of the active document is used, or 0.01 when no document is open; it
        // only loosens the envelope comparison below.
        double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
        var issues = new List<Issue>();
        var validCurves = new List<Curve>();
        // Case-insensitive keys merge "cut" and "Cut" into one entry, keyed by whichever spelling
        // appears first.
        var operationCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var layerStats = new Dictionary<string, LayerStats>(StringComparer.OrdinalIgnoreCase);
        int invalidCurveCount = 0;
        int openCutCount = 0;
        int missingOperationCount = 0;
        double totalLength = 0.0;

        foreach (Curve? curve in curves)
        {
            // Null and invalid curves are only counted; they add nothing to length, operations,
            // layers or bounds.
            if (curve == null || !curve.IsValid)
            {
                invalidCurveCount++;
                continue;
            }

            validCurves.Add(curve);
            totalLength += curve.GetLength();

            string operation = LaserCurveMetadata.ReadOperationType(curve);
            // Curves without an operation are reported once in total, then counted and tested as
            // "Contour", so they also take part in the open-cut check.
            if (string.IsNullOrWhiteSpace(operation))
            {
                missingOperationCount++;
                operation = "Contour";
            }
            else
            {
                operation = operation.Trim();
            }

            // Starts a new operation at 1 or increments the existing count.
            operationCounts[operation] = operationCounts.TryGetValue(operation, out int count) ? count + 1 : 1;

            if (IsCutLike(operation) && !curve.IsClosed)
            {
                openCutCount++;
            }

            string effectiveLayer = LaserCurveMetadata.GetEffectiveLayerName(curve, defaultLayerPrefix.Trim());
            if (!layerStats.TryGetValue(effectiveLayer, out LayerStats? stats))
            {
                stats = new LayerStats(effectiveLayer);
                layerStats.Add(effectiveLayer, stats);
            }

            // A missing lineweight becomes 0, so on a layer where other curves have a lineweight
            // it shows up as a mixed lineweight.
            stats.Add(LaserCurveMetadata.GetEffectiveColor(curve), LaserCurveMetadata.ReadLineWeightMm(curve).GetValueOrDefault());
        }

        // An empty list yields only this error, because the check below also requires at least one
        // supplied curve.
        if (curves.Count == 0)
        {
            issues.Add(Error("No curves were supplied."));
        }

        if (invalidCurveCount > 0)
        {
            issues.Add(Warning($"{invalidCurveCount} invalid curve(s) will be skipped."));
        }

        if (validCurves.Count == 0 && curves.Count > 0)
        {
            issues.Add(Error("No valid laser curves were found."));
        }

        if (missingOperationCount > 0)
        {
            issues.Add(Warning($"{missingOperationCount} curve(s) have no operation metadata and will be treated as Contour."));
        }

        if (openCutCount > 0)
        {
            issues.Add(Warning($"{openCutCount} cut/contour-like curve(s) are open. This may be intentional for scores, but is risky for profile cuts."));
        }

        // Mixed colours and mixed lineweights are checked per effective layer, so one layer can
        // add two warnings.
        foreach (LayerStats stats in layerStats.Values)
        {
            if (stats.HasMixedColors)
            {
                issues.Add(Warning($"Layer '{stats.Layer}' contains mixed colors. Some controller software reads only layer color."));
            }

            if (stats.HasMixedLineWeights)
            {
                issues.Add(Warning($"Layer '{stats.Layer}' contains mixed lineweights. Downstream software may flatten layer lineweight."));
            }
        }

        // A missing stream adds no issues.
        ValidateStream(laserStream?.Value, issues);

        BoundingBox bounds = ComputeBounds(validCurves);
        // Example: width 600.005 with WX 600 and tolerance 0.01 is not an error, since 600.005 is
        // not above 600.01, but width 600.02 is. A WX of 0 or below skips the check.
        if (bounds.IsValid && workAreaX > 0.0 && bounds.Max.X - bounds.Min.X > workAreaX + tolerance)
        {
            issues.Add(Error($"Job width {bounds.Max.X - bounds.Min.X:0.###} exceeds work area X {workAreaX:0.###}."));
        }

        if (bounds.IsValid && workAreaY > 0.0 && bounds.Max.Y - bounds.Min.Y > workAreaY + tolerance)
        {
            issues.Add(Error($"Job height {bounds.Max.Y - bounds.Min.Y:0.###} exceeds work area Y {workAreaY:0.###}."));
        }

        Emit(DA, issues, bounds, operationCounts, layerStats, curves.Count, validCurves.Count, totalLength, workAreaX, workAreaY);
    }

    private void Emit(
        GH.IGH_DataAccess DA,
        IReadOnlyList<Issue> issues,
        BoundingBox bounds,
        IReadOnlyDictionary<string, int> operationCounts,
        IReadOnlyDictionary<string, LayerStats> layerStats,
        int suppliedCount,
        int validCount,
        double totalLength,
        double workAreaX,
        double workAreaY)
    {
        // Warnings never make the job invalid; only Error-level issues do.
        int errorCount = issues.Count(issue => issue.Level == IssueLevel.Error);
        int warningCount = issues.Count(issue => issue.Level == IssueLevel.Warning);
        bool valid = errorCount == 0;

        // Only one runtime message is raised, with errors taking precedence over warnings.
        if (errorCount > 0)
        {
            AddRuntimeMessage(GH.GH_RuntimeMessageLevel.Error, $"Laser job validation found {errorCount} error(s).");
        }
        else if (warningCount > 0)
        {
            AddRuntimeMessage(GH.GH_RuntimeMessageLevel.Warning, $"Laser job validation found {warningCount} warning(s).");
        }
        else
        {
            AddRuntimeMessage(GH.GH_RuntimeMessageLevel.Remark, "Laser job validation passed.");
        }

        var issueLines = issues
            .Select(issue => $"{issue.Level}: {issue.Message}")
            .ToList();

        // The Issues output always has at least one line, and the "OK" line has no matching
        // IssueLevel.
        if (issueLines.Count == 0)
        {
            issueLines.Add("OK: No issues found.");
        }

        // Operations and layers are sorted case-insensitively, so the output order does not depend
        // on curve order.
        var operationLines = operationCounts
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => $"{pair.Key}: {pair.Value}")
            .ToList();

        var layerLines = layerStats.Values
            .OrderBy(stats => stats.Layer, StringComparer.OrdinalIgnoreCase)
            .Select(stats => stats.ToReportLine())
            .ToList();

        DA.SetData(0, valid);
        DA.SetDataList(1, issueLines);
        DA.SetData(2, BuildBoundsRectangle(bounds));
        DA.SetDataList(3, operationLines);
        DA.SetDataList(4, layerLines);
        DA.SetData(5, BuildSummary(suppliedCount, validCount, totalLength, bounds, errorCount, warningCount, operationCounts.Count, layerStats.Count, workAreaX, workAreaY));
    }

    /// <summary>
    /// Only checks values on the stream settings; any settings type other than
    /// LaserCuttingGCodeSettings produces one error and skips the remaining checks.
    /// </summary>
    private static void ValidateStream(BaseGCodeSettings? settings, List<Issue> issues)
    {
        if (settings == null)
        {
            return;
        }

        if (settings is not LaserCuttingGCodeSettings laser)
        {
            issues.Add(Error($"Connected stream is {settings.GetType().Name}, not LaserCuttingGCodeSettings."));
            return;
        }

        // A feed rate of zero or below is an error, while power of zero or below is only a
        // warning.
        if (laser.FeedRate <= 0.0) issues.Add(Error("Laser stream feed rate must be greater than zero."));
        if (laser.LaserPower <= 0.0) issues.Add(Warning("Laser stream power is zero or below."));
        if (laser.EnableKerfCompensation && laser.KerfWidth() <= 0.0) issues.Add(Error("Kerf compensation is enabled but kerf width resolves to zero."));
        if (laser.EnableCornerCompensation && laser.CornerSpeedScale <= 0.0) issues.Add(Error("Corner compensation speed scale must be greater than zero."));
        // This warns only when both lengths are zero or below; one positive length is enough to
        // pass.
        if (laser.EnableLeadInOut && laser.LeadInLength <= 0.0 && laser.LeadOutLength <= 0.0) issues.Add(Warning("Lead in/out is enabled but both lengths are zero or below."));
    }

    /// <summary>
    /// Matches by substring after lower-casing, so names such as "Precut" or "Outline2" also count
    /// as cut-like; a blank name counts as cut-like too.
    /// </summary>
    private static bool IsCutLike(string operation)
    {
        if (string.IsNullOrWhiteSpace(operation))
        {
            return true;
        }

        string normalized = operation.Trim().ToLowerInvariant();
        return normalized.Contains("cut") || normalized.Contains("contour") || normalized.Contains("outline");
    }

    /// <summary>
    /// Uses accurate curve boxes and skips any that are invalid. With no valid box it returns
    /// BoundingBox.Empty, which is invalid, so callers skip the envelope checks and report the size
    /// as "Unset".
    /// </summary>
    private static BoundingBox ComputeBounds(IEnumerable<Curve> curves)
    {
        bool initialized = false;
        BoundingBox combined = BoundingBox.Empty;

        foreach (Curve curve in curves)
        {
            BoundingBox b = curve.GetBoundingBox(true);
            if (!b.IsValid)
            {
                continue;
            }

            if (!initialized)
            {
                combined = b;
                initialized = true;
            }
            else
            {
                combined.Union(b);
            }
        }

        return initialized ? combined : BoundingBox.Empty;
    }

    /// <summary>
    /// Projects the bounds onto World XY and drops Z; returns Rectangle3d.Unset when there are no
    /// bounds.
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
        double totalLength,
        BoundingBox bounds,
        int errors,
        int warnings,
        int operationCount,
        int layerCount,
        double workAreaX,
        double workAreaY)
    {
        // Status follows the same precedence as the runtime message: errors, then warnings, then
        // valid.
        string status = errors > 0 ? "Invalid" : warnings > 0 ? "Valid with warnings" : "Valid";
        string size = bounds.IsValid
            ? $"{bounds.Max.X - bounds.Min.X:0.###} x {bounds.Max.Y - bounds.Min.Y:0.###}"
            : "Unset";
        // Example: WX 600 with WY 0 gives "600 x unchecked"; when both are 0 or below the whole
        // field reads "Unchecked".
        string area = workAreaX <= 0.0 && workAreaY <= 0.0
            ? "Unchecked"
            : $"{(workAreaX > 0.0 ? workAreaX.ToString("0.###") : "unchecked")} x {(workAreaY > 0.0 ? workAreaY.ToString("0.###") : "unchecked")}";

        return $"Status: {status}\n" +
               $"Curves: {validCount} valid / {suppliedCount} supplied\n" +
               $"Total Length: {totalLength:0.###}\n" +
               $"Job Size XY: {size}\n" +
               $"Work Area XY: {area}\n" +
               $"Operations: {operationCount}\n" +
               $"Layers: {layerCount}\n" +
               $"Errors: {errors}\n" +
               $"Warnings: {warnings}";
    }

    /// <summary>
    /// Shorthand for building Error-level issues; the Warning helper below does the same for
    /// warnings.
    /// </summary>
    private static Issue Error(string message) => new(IssueLevel.Error, message);

    private static Issue Warning(string message) => new(IssueLevel.Warning, message);

    public override Guid ComponentGuid => new("F5B50F22-1D33-4F53-A128-5691252F44EC");

    protected override Bitmap Icon => IconLoader.Load("AlertBoldBlue.png");

    private enum IssueLevel
    {
        Error,
        Warning
    }

    /// <summary>
    /// Immutable pairing of a severity and its message; Emit formats each one as "Level: Message".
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
    /// Tracks the distinct colours and lineweights seen on one effective layer, plus the number of
    /// curves added to it.
    /// </summary>
    private sealed class LayerStats
    {
        private readonly HashSet<int> _colors = new();
        /// <summary>
        /// Lineweights are stored as text rounded to three decimals, so 0.1 and 0.10004 count as
        /// the same weight, while 0.1 and 0.101 do not.
        /// </summary>
        private readonly HashSet<string> _lineWeights = new(StringComparer.OrdinalIgnoreCase);

        public LayerStats(string layer)
        {
            Layer = layer;
        }

        public string Layer { get; }
        public int Count { get; private set; }
        public bool HasMixedColors => _colors.Count > 1;
        public bool HasMixedLineWeights => _lineWeights.Count > 1;

        /// <summary>
        /// Colours are compared by their ARGB value, so two colours that differ only in alpha count
        /// as different.
        /// </summary>
        public void Add(Color color, double lineWeight)
        {
            Count++;
            _colors.Add(color.ToArgb());
            _lineWeights.Add(lineWeight.ToString("0.###"));
        }

        public string ToReportLine()
        {
            return $"{Layer}: {Count} curve(s), Colors {_colors.Count}, Lineweights {_lineWeights.Count}";
        }
    }
}
