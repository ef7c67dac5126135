/*
 * Reads laser metadata from each input curve through the LaserCurveMetadata helpers and fills
 * parallel output lists where index i in every list describes the same valid curve. Invalid or
 * null curves are dropped, so those indices need not match the input indices. Each valid curve is
 * also folded into a per-layer LayerStats bucket, keyed case-insensitively. Those buckets then
 * drive the mixed-color and mixed-lineweight warnings, the sorted layer report and the summary
 * text. Curves without an operation are reported as Contour and counted for a remark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using TordeTro.Helpers;
using Rhino.Geometry;
using Rhino.Runtime;

namespace TordeTro.Components
{
    /// <summary>
    /// Read-only inspection component for annotated laser curves.
    /// Useful before DXF export or laser G-code generation.
    /// </summary>
    public class PreviewLaserOperationsComponent : GH_Component
    {
        public PreviewLaserOperationsComponent()
            : base("Preview Laser Operations", "LaserPreview",
                   "Inspects laser operation metadata before DXF export or laser G-code generation.",
                   "TordeTro", "Laser")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Annotated laser curves to inspect.", GH_ParamAccess.list);
            p.AddTextParameter("Default Layer Prefix", "P", "Prefix used when a curve does not specify an export layer.",
                GH_ParamAccess.item, "Laser");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Preview Curves", "C", "Valid curves passed through for preview.", GH_ParamAccess.list);
            p.AddTextParameter("Operations", "Op", "Resolved operation label for each curve.", GH_ParamAccess.list);
            p.AddTextParameter("Layers", "L", "Resolved export layer for each curve.", GH_ParamAccess.list);
            p.AddColourParameter("Colors", "Col", "Resolved export/display color for each curve.", GH_ParamAccess.list);
            p.AddNumberParameter("Line Weights", "W", "Resolved lineweight metadata in mm. Unset values output as 0.",
                GH_ParamAccess.list);
            p.AddNumberParameter("Power Scales", "Ps", "Per-curve laser power scale metadata.", GH_ParamAccess.list);
            p.AddNumberParameter("Speed Scales", "Vs", "Per-curve laser speed scale metadata.", GH_ParamAccess.list);
            p.AddIntegerParameter("Pass Indices", "PI", "Per-curve pass index metadata.", GH_ParamAccess.list);
            p.AddTextParameter("Layer Report", "R", "One readable report line per resolved layer.", GH_ParamAccess.list);
            p.AddTextParameter("Summary", "S", "Readable preview summary.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            string defaultPrefix = "Laser";
            // If either input cannot be read, the method returns before setting any output.
            if (!DA.GetDataList(0, curves)) return;
            if (!DA.GetData(1, ref defaultPrefix)) return;
            // A blank or whitespace-only prefix falls back to "Laser", so the trimmed prefix
            // passed to the layer helper below is never empty.
            if (string.IsNullOrWhiteSpace(defaultPrefix)) defaultPrefix = "Laser";

            var validCurves = new List<Curve>();
            var operations = new List<string>();
            var layers = new List<string>();
            var colors = new List<Color>();
            var lineWeights = new List<double>();
            var powerScales = new List<double>();
            var speedScales = new List<double>();
            var passIndices = new List<int>();
            // Case-insensitive keys merge layers whose names differ only in case, e.g. "Cut" and
            // "cut", into one bucket and one report line.
            var layerBuckets = new Dictionary<string, LayerStats>(StringComparer.OrdinalIgnoreCase);

            int invalidCount = 0;
            int unannotatedCount = 0;

            foreach (var sourceCurve in curves)
            {
                // Skipped curves shrink every output list, so a curve's output index can be lower
                // than its input index.
                if (sourceCurve == null || !sourceCurve.IsValid)
                {
                    invalidCount++;
                    continue;
                }

                string rawOperation = LaserCurveMetadata.ReadOperationType(sourceCurve);
                bool hasOperation = !string.IsNullOrWhiteSpace(rawOperation);
                string operation = rawOperation;
                // A missing or whitespace-only operation is reported as "Contour" but still
                // counted, so the user learns the label was assumed rather than read.
                if (!hasOperation)
                {
                    unannotatedCount++;
                    operation = "Contour";
                }
                else
                {
                    operation = operation.Trim();
                }

                string layer = LaserCurveMetadata.GetEffectiveLayerName(sourceCurve, defaultPrefix.Trim());
                Color color = LaserCurveMetadata.GetEffectiveColor(sourceCurve);
                // An unset lineweight becomes 0, so within a layer an unset weight and an explicit
                // 0 look identical to the mixed-lineweight check.
                double lineWeight = LaserCurveMetadata.ReadLineWeightMm(sourceCurve) ?? 0.0;
                double powerScale = LaserCurveMetadata.ReadPowerScale(sourceCurve, 1.0);
                double speedScale = LaserCurveMetadata.ReadSpeedScale(sourceCurve, 1.0);
                // A missing pass index becomes 0 and a negative one is clamped, e.g. -2 is output
                // as 0.
                int passIndex = Math.Max(0, LaserCurveMetadata.ReadPassIndex(sourceCurve) ?? 0);

                // DuplicateCurve gives the output list its own geometry instead of handing back
                // the input instances.
                var validCurve = sourceCurve.DuplicateCurve();
                validCurves.Add(validCurve);
                operations.Add(operation);
                layers.Add(layer);
                colors.Add(color);
                lineWeights.Add(lineWeight);
                powerScales.Add(powerScale);
                speedScales.Add(speedScale);
                passIndices.Add(passIndex);

                // A bucket is created the first time its layer appears, so its Layer text keeps
                // the casing of that first curve.
                if (!layerBuckets.TryGetValue(layer, out var bucket))
                {
                    bucket = new LayerStats(layer);
                    layerBuckets.Add(layer, bucket);
                }
                bucket.Add(operation, color, lineWeight, powerScale, speedScale, passIndex);
            }

            if (invalidCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{invalidCount} invalid curve(s) were skipped.");
            if (unannotatedCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"{unannotatedCount} curve(s) had no operation metadata and were treated as Contour.");

            // Warnings come out in dictionary enumeration order, unlike the report, which is
            // sorted.
            foreach (var bucket in layerBuckets.Values)
            {
                if (bucket.HasMixedColors)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Layer '{bucket.Layer}' contains mixed colors.");
                if (bucket.HasMixedLineWeights)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Layer '{bucket.Layer}' contains mixed lineweights.");
            }

            var layerReport = layerBuckets.Values
                .OrderBy(bucket => bucket.Layer, StringComparer.OrdinalIgnoreCase)
                .Select(bucket => bucket.ToReportLine())
                .ToList();

            DA.SetDataList(0, validCurves);
            DA.SetDataList(1, operations);
            DA.SetDataList(2, layers);
            DA.SetDataList(3, colors);
            DA.SetDataList(4, lineWeights);
            DA.SetDataList(5, powerScales);
            DA.SetDataList(6, speedScales);
            DA.SetDataList(7, passIndices);
            DA.SetDataList(8, layerReport);
            DA.SetData(9, BuildSummary(validCurves.Count, invalidCount, unannotatedCount, layerBuckets));
        }

        private static string BuildSummary(
            int validCount,
            int invalidCount,
            int unannotatedCount,
            IReadOnlyDictionary<string, LayerStats> layerBuckets)
        {
            // Operations are counted once across all layers, case-insensitively, so "Cut" on two
            // layers counts as 1.
            int operationCount = layerBuckets.Values.SelectMany(bucket => bucket.Operations).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int mixedColorLayers = layerBuckets.Values.Count(bucket => bucket.HasMixedColors);
            int mixedWeightLayers = layerBuckets.Values.Count(bucket => bucket.HasMixedLineWeights);

            return $"Curves: {validCount} valid, {invalidCount} skipped\n" +
                   $"Layers: {layerBuckets.Count}\n" +
                   $"Operations: {operationCount}\n" +
                   $"Unannotated Defaults: {unannotatedCount}\n" +
                   $"Mixed Color Layers: {mixedColorLayers}\n" +
                   $"Mixed Lineweight Layers: {mixedWeightLayers}";
        }

        /// <summary>
        /// Accumulates the values seen for one layer: distinct colors, lineweights and pass
        /// indices, plus the power and speed ranges.
        /// </summary>
        private sealed class LayerStats
        {
            /// <summary>
            /// Colors are compared by their ARGB integer, so the same RGB with a different alpha
            /// counts as a second color.
            /// </summary>
            private readonly HashSet<int> _colorValues = new();
            /// <summary>
            /// Lineweights are compared as strings rounded to three decimals, so 0.1 and 0.1001
            /// both become "0.1" and are not reported as mixed.
            /// </summary>
            private readonly HashSet<string> _lineWeightValues = new(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<int> _passValues = new();
            /// <summary>
            /// The infinities are identity values for Min and Max, so the first Add replaces them.
            /// Callers here always call Add right after construction, so the report never shows
            /// infinity.
            /// </summary>
            private double _minPower = double.PositiveInfinity;
            private double _maxPower = double.NegativeInfinity;
            private double _minSpeed = double.PositiveInfinity;
            private double _maxSpeed = double.NegativeInfinity;

            public LayerStats(string layer)
            {
                Layer = layer;
            }

            public string Layer { get; }
            public int Count { get; private set; }
            public HashSet<string> Operations { get; } = new(StringComparer.OrdinalIgnoreCase);
            public bool HasMixedColors => _colorValues.Count > 1;
            public bool HasMixedLineWeights => _lineWeightValues.Count > 1;

            public void Add(string operation, Color color, double lineWeight, double powerScale, double speedScale, int passIndex)
            {
                Count++;
                // Blank operations are recorded as "Contour", the same fallback SolveInstance
                // uses.
                Operations.Add(string.IsNullOrWhiteSpace(operation) ? "Contour" : operation);
                _colorValues.Add(color.ToArgb());
                _lineWeightValues.Add(lineWeight.ToString("0.###"));
                _passValues.Add(passIndex);
                _minPower = Math.Min(_minPower, powerScale);
                _maxPower = Math.Max(_maxPower, powerScale);
                _minSpeed = Math.Min(_minSpeed, speedScale);
                _maxSpeed = Math.Max(_maxSpeed, speedScale);
            }

            public string ToReportLine()
            {
                // Operations and passes are sorted so the report line is stable regardless of
                // curve order.
                string ops = string.Join(", ", Operations.OrderBy(op => op, StringComparer.OrdinalIgnoreCase));
                string passes = string.Join(", ", _passValues.OrderBy(index => index));
                // For example, two curves with power 0.5 and 1, speed 1 and passes 0 and 1 give
                // "A: 2 curve(s), Ops [Cut], Passes [0, 1], Power 0.5-1, Speed 1-1".
                return $"{Layer}: {Count} curve(s), Ops [{ops}], Passes [{passes}], " +
                       $"Power {_minPower:0.###}-{_maxPower:0.###}, Speed {_minSpeed:0.###}-{_maxSpeed:0.###}";
            }
        }

        protected override System.Drawing.Bitmap Icon => IconLoader.Load("PreviewLaserOpsIcon.png");
        public override Guid ComponentGuid => new Guid("9DDB992F-728E-4666-91F0-76208F8E4F98");
    }
}
