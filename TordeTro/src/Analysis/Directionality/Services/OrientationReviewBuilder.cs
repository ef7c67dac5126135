/*
 * Turns orientation scores into one-line text reviews. Each review joins a profile-specific
 * summary of key ratios with a strength and a tradeoff. These are picked from metrics built from
 * the profile's criteria: criteria with a weight of zero or below are left out, and each value is
 * clamped to 0–1, with higher meaning better. The best and worst values then supply the strength
 * and tradeoff texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordeTro.Analysis.Directionality.Models;

namespace TordeTro.Analysis.Directionality.Services
{
    public static class OrientationReviewBuilder
    {
        public static IReadOnlyList<string> BuildReviews(IReadOnlyList<OrientationScore> results, ManufacturingProfile profile)
        {
            if (results is null)
                throw new ArgumentNullException(nameof(results));

            if (profile is null)
                throw new ArgumentNullException(nameof(profile));

            var reviews = new List<string>(results.Count);

            for (var i = 0; i < results.Count; i++)
            {
                // Rank is the 1-based list position, so the results must already be in the
                // intended order.
                reviews.Add(BuildReview(results[i], profile, i + 1));
            }

            return reviews;
        }

        public static string BuildReview(OrientationScore result, ManufacturingProfile profile, int rank)
        {
            if (result is null)
                throw new ArgumentNullException(nameof(result));

            if (profile is null)
                throw new ArgumentNullException(nameof(profile));

            var metrics = BuildMetrics(result, profile);
            // LINQ ordering is stable, so on ties the earliest metric in BuildMetrics order wins
            // for both best and worst. With no weighted criteria both are null and fixed texts are
            // used.
            var best = metrics.OrderByDescending(metric => metric.Value).FirstOrDefault();
            var worst = metrics.OrderBy(metric => metric.Value).FirstOrDefault();

            var summary = BuildSummary(result, profile, rank);
            var strength = best?.PositiveText ?? "balanced performance across the active criteria";
            // A tradeoff is named only when the worst value is below 0.95. For example, a support
            // ratio of 0.30 gives 1 − 0.30 = 0.70, so the text reads "larger support demand
            // (30%)". With one metric, strength and tradeoff come from the same one.
            var weakness = worst is not null && worst.Value < 0.95
                ? worst.NegativeText
                : "no strong weakness in the active criteria";

            return $"{summary} Strength: {strength}. Tradeoff: {weakness}.";
        }

        private static string BuildSummary(OrientationScore result, ManufacturingProfile profile, int rank)
        {
            // Profile names match case-insensitively. FDM and 3AxisMilling get readable labels and
            // their own summaries, while any other name is shown as-is with a mixed summary.
            var profileLabel = profile.Name.Equals("FDM", StringComparison.OrdinalIgnoreCase)
                ? "FDM"
                : profile.Name.Equals("3AxisMilling", StringComparison.OrdinalIgnoreCase)
                    ? "3-axis milling"
                    : profile.Name;

            if (profile.Name.Equals("FDM", StringComparison.OrdinalIgnoreCase))
            {
                return
                    $"Rank {rank} ({result.Score:0.###}) for {profileLabel}. " +
                    $"Support {FormatPercent(result.SupportAreaRatio)}, " +
                    $"bed contact {FormatPercent(result.BedContactAreaRatio)}, " +
                    $"height score {result.HeightScore:0.##}.";
            }

            if (profile.Name.Equals("3AxisMilling", StringComparison.OrdinalIgnoreCase))
            {
                return
                    $"Rank {rank} ({result.Score:0.###}) for {profileLabel}. " +
                    $"Accessible area {FormatPercent(result.AccessibleAreaRatio)}, " +
                    $"average accessibility {result.AverageAccessibility:0.##}, " +
                    $"undercuts {FormatPercent(result.UndercutAreaRatio)}.";
            }

            return
                $"Rank {rank} ({result.Score:0.###}) for {profileLabel}. " +
                $"Accessible area {FormatPercent(result.AccessibleAreaRatio)}, " +
                $"support {FormatPercent(result.SupportAreaRatio)}, " +
                $"bed contact {FormatPercent(result.BedContactAreaRatio)}.";
        }

        private static List<ReviewMetric> BuildMetrics(OrientationScore result, ManufacturingProfile profile)
        {
            var metrics = new List<ReviewMetric>();

            AddMetric(metrics, profile.AccessibleAreaWeight, result.AccessibleAreaRatio,
                positiveText: $"good accessible area ({FormatPercent(result.AccessibleAreaRatio)})",
                negativeText: $"limited accessible area ({FormatPercent(result.AccessibleAreaRatio)})");

            AddMetric(metrics, profile.AccessibilityWeight, result.AverageAccessibility,
                positiveText: $"strong direct access quality ({result.AverageAccessibility:0.##})",
                negativeText: $"weaker direct access quality ({result.AverageAccessibility:0.##})");

            // Penalty ratios become 1 − ratio, so every metric reads higher-is-better before
            // ranking.
            AddMetric(metrics, profile.UndercutPenaltyWeight, 1.0 - result.UndercutAreaRatio,
                positiveText: $"few undercuts ({FormatPercent(result.UndercutAreaRatio)})",
                negativeText: $"residual undercuts ({FormatPercent(result.UndercutAreaRatio)})");

            AddMetric(metrics, profile.SupportFreeWeight, 1.0 - result.SupportAreaRatio,
                positiveText: $"low support demand ({FormatPercent(result.SupportAreaRatio)})",
                negativeText: $"larger support demand ({FormatPercent(result.SupportAreaRatio)})");

            AddMetric(metrics, profile.SupportSeverityWeight, 1.0 - result.AverageSupportSeverity,
                positiveText: $"low support severity ({result.AverageSupportSeverity:0.##})",
                negativeText: $"higher support severity ({result.AverageSupportSeverity:0.##})");

            AddMetric(metrics, profile.BedContactWeight, result.BedContactAreaRatio,
                positiveText: $"good bed contact ({FormatPercent(result.BedContactAreaRatio)})",
                negativeText: $"limited bed contact ({FormatPercent(result.BedContactAreaRatio)})");

            // Height ranks by HeightScore, but its text reports ProjectedHeight.
            AddMetric(metrics, profile.HeightWeight, result.HeightScore,
                positiveText: $"compact projected height ({result.ProjectedHeight:0.###})",
                negativeText: $"taller projected height ({result.ProjectedHeight:0.###})");

            return metrics;
        }

        private static void AddMetric(List<ReviewMetric> metrics, double weight, double value, string positiveText, string negativeText)
        {
            if (weight <= 0.0)
                return;

            // Clamped to 0–1, so for example 1 minus a ratio above 1 becomes 0 rather than a
            // negative value.
            var normalized = value;
            if (normalized < 0.0) normalized = 0.0;
            if (normalized > 1.0) normalized = 1.0;

            metrics.Add(new ReviewMetric
            {
                Value = normalized,
                PositiveText = positiveText,
                NegativeText = negativeText
            });
        }

        /// <summary>
        /// Formats a 0–1 ratio as a percentage with at most one decimal: 0.1234 gives 12.3%, and
        /// 0.5 gives 50%.
        /// </summary>
        private static string FormatPercent(double value) => $"{value * 100.0:0.#}%";

        /// <summary>
        /// Holds one clamped criterion value and the texts used when it ranks best or worst.
        /// </summary>
        private sealed class ReviewMetric
        {
            public double Value { get; set; }
            public string PositiveText { get; set; }
            public string NegativeText { get; set; }
        }
    }
}
