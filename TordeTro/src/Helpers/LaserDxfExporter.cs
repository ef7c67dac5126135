/*
 * Turns a set of laser curves into a DXF file in two steps. Prepare copies each valid curve, reads
 * its layer, colour, line weight, operation and pass from LaserCurveMetadata, and reports how many
 * layers mix colours or weights. Export takes that summary and builds a headless Rhino document
 * with one layer per name. It adds each curve with its own colour and weight and writes the file.
 * Layer names are grouped and sorted case-insensitively throughout, so "Cut" and "cut" end up on
 * one layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace TordeTro.Helpers
{
    public static class LaserDxfExporter
    {
        /// <summary>
        /// A null sequence gives an empty summary instead of throwing. Null or invalid curves are
        /// skipped without a count, so CurveCount can be lower than the number of inputs.
        /// </summary>
        public static PreparationSummary Prepare(IEnumerable<Curve> curves, string defaultLayerPrefix = "Laser")
        {
            if (curves == null)
            {
                return new PreparationSummary
                {
                    Curves = Array.Empty<PreparedCurve>(),
                    LayerNames = Array.Empty<string>(),
                };
            }

            var prepared = new List<PreparedCurve>();
            foreach (var source in curves)
            {
                if (source == null || !source.IsValid)
                    continue;

                // Metadata is read from the duplicate, and the duplicate is what Export writes, so
                // the caller's curve objects are never added to the export document.
                var duplicate = source.DuplicateCurve();
                prepared.Add(new PreparedCurve
                {
                    Curve = duplicate,
                    LayerName = LaserCurveMetadata.GetEffectiveLayerName(duplicate, defaultLayerPrefix),
                    Color = LaserCurveMetadata.GetEffectiveColor(duplicate),
                    LineWeightMm = NormalizeLineWeight(LaserCurveMetadata.ReadLineWeightMm(duplicate)),
                    OperationType = LaserCurveMetadata.ReadOperationType(duplicate),
                    PassIndex = LaserCurveMetadata.ReadPassIndex(duplicate),
                });
            }

            // GroupBy keeps the spelling of the first curve seen for each name. If "Cut" comes
            // before "cut", the layer is listed as "Cut".
            var grouped = prepared
                .GroupBy(curve => curve.LayerName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return new PreparationSummary
            {
                Curves = prepared,
                LayerNames = grouped.Select(group => group.Key).ToList(),
                MixedColorLayerCount = grouped.Count(HasMixedColors),
                MixedLineWeightLayerCount = grouped.Count(HasMixedLineWeights),
            };
        }

        public static ExportResult Export(PreparationSummary preparation, string filePath)
        {
            // An empty preparation is refused here, so a DXF file is never written without curves.
            if (preparation == null || preparation.CurveCount == 0)
                throw new InvalidOperationException("No valid laser curves are available for DXF export.");
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("A valid DXF file path is required.", nameof(filePath));

            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // The headless document is disposed by the using declaration when Export returns or
            // throws, so a failed export leaves no document behind.
            using var document = RhinoDoc.CreateHeadless(null);
            if (document == null)
                throw new InvalidOperationException("Failed to create a headless Rhino document for DXF export.");

            var layerIndexMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in preparation.Curves
                .GroupBy(curve => curve.LayerName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                var first = group.First();
                // The layer takes the colour and weight of the first curve in its group only.
                // Mixed values in the group are kept by the per-object attributes set below.
                var tableLayer = new Layer
                {
                    Name = group.Key,
                    Color = first.Color,
                    PlotColor = first.Color,
                };
                if (first.LineWeightMm.HasValue)
                    tableLayer.PlotWeight = first.LineWeightMm.Value;

                var layerIndex = document.Layers.Add(tableLayer);
                if (layerIndex < 0)
                    throw new InvalidOperationException($"Failed to create DXF layer '{group.Key}'.");
                // Because the map ignores case, a curve whose layer name differs only in case from
                // the stored key still finds its layer.
                layerIndexMap[group.Key] = layerIndex;
            }

            foreach (var prepared in preparation.Curves)
            {
                // Colour and plot colour come from the object, not the layer, so a layer with
                // mixed colours still exports each curve in its own colour.
                var attributes = new ObjectAttributes
                {
                    LayerIndex = layerIndexMap[prepared.LayerName],
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = prepared.Color,
                    PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
                    PlotColor = prepared.Color,
                };

                // A curve with no weight keeps the default plot-weight source.
                if (prepared.LineWeightMm.HasValue)
                {
                    attributes.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
                    attributes.PlotWeight = prepared.LineWeightMm.Value;
                }

                var objectId = document.Objects.AddCurve(prepared.Curve, attributes);
                if (objectId == Guid.Empty)
                    throw new InvalidOperationException("Failed to add a curve to the DXF export document.");
            }

            // Input and dialog boxes are suppressed so the write can't stop to ask the user
            // anything, and user data is left out of the file.
            var writeOptions = new FileWriteOptions
            {
                IncludeRenderMeshes = false,
                SuppressAllInput = true,
                SuppressDialogBoxes = true,
                WriteUserData = false,
            };

            if (!document.WriteFile(filePath, writeOptions))
                throw new IOException("Rhino failed to write the DXF file.");

            // The counts come from the preparation, not from the document. They match because any
            // curve that failed to add would have thrown above.
            return new ExportResult
            {
                FilePath = filePath,
                CurveCount = preparation.CurveCount,
                LayerCount = preparation.LayerCount,
                LayerNames = preparation.LayerNames,
            };
        }

        /// <summary>
        /// Zero and negative weights count as unset: 0.0 and -1 become null, while 0.25 stays 0.25.
        /// </summary>
        private static double? NormalizeLineWeight(double? value)
        {
            return value.HasValue && value.Value > 0.0 ? value.Value : null;
        }

        /// <summary>
        /// Skip(1).Any() is true only when there are at least two distinct ARGB values. Red, red,
        /// blue gives two values, so the layer counts as mixed.
        /// </summary>
        private static bool HasMixedColors(IGrouping<string, PreparedCurve> group)
            => group.Select(curve => curve.Color.ToArgb()).Distinct().Skip(1).Any();

        /// <summary>
        /// Weights are compared as text rounded to seven decimals, so 0.1 and 0.100000001 count as
        /// equal. Unset weights map to an empty string, so a layer where only some curves have a
        /// weight counts as mixed.
        /// </summary>
        private static bool HasMixedLineWeights(IGrouping<string, PreparedCurve> group)
            => group
                .Select(curve => curve.LineWeightMm.HasValue ? curve.LineWeightMm.Value.ToString("0.#######") : string.Empty)
                .Distinct(StringComparer.Ordinal)
                .Skip(1)
                .Any();

        public sealed class PreparedCurve
        {
            public Curve Curve { get; set; }
            public string LayerName { get; set; }
            public Color Color { get; set; }
            public double? LineWeightMm { get; set; }
            public string OperationType { get; set; }
            public int? PassIndex { get; set; }
        }

        public sealed class PreparationSummary
        {
            public IReadOnlyList<PreparedCurve> Curves { get; set; }
            public IReadOnlyList<string> LayerNames { get; set; }
            /// <summary>
            /// Returns zero rather than throwing when the list is null.
            /// </summary>
            public int CurveCount => Curves?.Count ?? 0;
            public int LayerCount => LayerNames?.Count ?? 0;
            public int MixedColorLayerCount { get; set; }
            public int MixedLineWeightLayerCount { get; set; }

            /// <summary>
            /// Produces a text report: totals first, then the mixed-layer counts only when they are
            /// non-zero, then one line per layer in sorted order.
            /// </summary>
            public string BuildSummary()
            {
                var builder = new StringBuilder();
                builder.AppendLine($"Prepared {CurveCount} curve(s)");
                builder.AppendLine($"Layers: {LayerCount}");
                if (MixedColorLayerCount > 0)
                    builder.AppendLine($"Mixed-color layers: {MixedColorLayerCount}");
                if (MixedLineWeightLayerCount > 0)
                    builder.AppendLine($"Mixed-lineweight layers: {MixedLineWeightLayerCount}");

                foreach (var group in Curves
                    .GroupBy(curve => curve.LayerName, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Blank operation types are dropped and the rest are de-duplicated ignoring
                    // case. For example, "cut", "Cut" and "engrave" give "[cut, engrave]", keeping
                    // the first spelling seen.
                    var operationLabels = group
                        .Select(curve => curve.OperationType)
                        .Where(label => !string.IsNullOrWhiteSpace(label))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(label => label, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var operationSuffix = operationLabels.Count > 0
                        ? $" [{string.Join(", ", operationLabels)}]"
                        : string.Empty;
                    builder.AppendLine($"{group.Key}: {group.Count()} curve(s){operationSuffix}");
                }

                // TrimEnd removes the line break left by the last AppendLine.
                return builder.ToString().TrimEnd();
            }
        }

        public sealed class ExportResult
        {
            public string FilePath { get; set; }
            public int CurveCount { get; set; }
            public int LayerCount { get; set; }
            public IReadOnlyList<string> LayerNames { get; set; }
        }
    }
}
