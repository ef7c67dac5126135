/*
 * Turns a hotwire setup into the resistance, power, current and voltage needed to cut at a planned
 * feed. The setup covers wire gauge, heated length, wire alloy, material cutting data, optional
 * leads and power supply limits. Evaluate checks its inputs in order and returns at the first
 * error, so fields computed before it stay set and later ones are left unassigned. It sizes the
 * wire from the gauge table, corrects resistivity to ambient and then to the target temperature,
 * derives power from energy per millimetre times feed, and finally caps current against the
 * supply's limits.
 */
using System;
using System.Collections.Generic;

namespace TordeTro.Helpers
{
    public static class HotwireElectricalModel
    {
        /// <summary>
        /// Resistivity at 20 °C in ohm-metres and temperature coefficient per °C, keyed
        /// case-insensitively; ResolveWireMaterial matches names against these keys by prefix.
        /// </summary>
        private static readonly Dictionary<string, WireMaterialSpec> WireMaterials = new Dictionary<string, WireMaterialSpec>(StringComparer.OrdinalIgnoreCase)
        {
            ["nichrome"] = new WireMaterialSpec("Nichrome", 1.10e-6, 0.00040),
            ["kanthal"] = new WireMaterialSpec("Kanthal", 1.39e-6, 0.00015)
        };

        /// <summary>
        /// Maps gauge numbers 8 through 40 to diameters in inches; any other gauge makes
        /// TryGetCrossSectionAreaM2 fail, and Evaluate reports that as an invalid gauge.
        /// </summary>
        private static readonly Dictionary<int, double> WireDiameterTableInches = new Dictionary<int, double>
        {
            { 8, 0.1285 }, { 9, 0.1144 }, { 10, 0.1019 }, { 11, 0.0907 },
            { 12, 0.0808 }, { 13, 0.0720 }, { 14, 0.0641 }, { 15, 0.0571 },
            { 16, 0.0511 }, { 17, 0.0453 }, { 18, 0.0403 }, { 19, 0.0359 },
            { 20, 0.0320 }, { 21, 0.0285 }, { 22, 0.0253 }, { 23, 0.0226 },
            { 24, 0.0201 }, { 25, 0.0179 }, { 26, 0.0159 }, { 27, 0.0142 },
            { 28, 0.0126 }, { 29, 0.0113 }, { 30, 0.0100 }, { 31, 0.0089 },
            { 32, 0.0080 }, { 33, 0.0071 }, { 34, 0.0063 }, { 35, 0.0056 },
            { 36, 0.0050 }, { 37, 0.0045 }, { 38, 0.0040 }, { 39, 0.0035 },
            { 40, 0.0031 }
        };

        public static HotwireElectricalResult Evaluate(HotwireElectricalInputs inputs)
        {
            var result = new HotwireElectricalResult();
            if (inputs == null || inputs.Material == null)
            {
                result.Errors.Add(inputs == null
                    ? "Electrical inputs are missing."
                    : "Material settings are missing.");
                return result;
            }

            if (inputs.HeatedLengthMm <= 0.0)
            {
                result.Errors.Add("Heated length must be greater than zero.");
                return result;
            }

            if (!TryGetCrossSectionAreaM2(inputs.WireGauge, out double wireAreaM2))
            {
                result.Errors.Add($"Invalid wire gauge '{inputs.WireGauge}'.");
                return result;
            }

            var wireMaterial = ResolveWireMaterial(inputs.WireMaterialName, result);
            // An override of zero or less counts as none, so the alloy's own coefficient is used.
            double effectiveTcr = inputs.TemperatureCoefficientOverride > 0.0
                ? inputs.TemperatureCoefficientOverride
                : wireMaterial.DefaultTcr;
            result.EffectiveTemperatureCoefficient = effectiveTcr;

            // Without a positive cutting temperature the target is ambient plus 200 °C, but at
            // least 315 °C: ambient 20 gives 315 and ambient 150 gives 350.
            double targetTemperatureC = inputs.Material.cuttingTemperatureC > 0.0
                ? inputs.Material.cuttingTemperatureC
                : Math.Max(inputs.AmbientTemperatureC + 200.0, 315.0);
            if (inputs.Material.cuttingTemperatureC <= 0.0)
            {
                result.Warnings.Add("Material cutting temperature is not set. Using a fallback target wire temperature.");
            }

            result.TargetTemperatureC = targetTemperatureC;

            double resistivity20 = wireMaterial.Resistivity20;
            // Two linear steps: first from 20 °C to ambient, then from ambient to target. For
            // Nichrome at ambient 20 and target 200 this gives 1.10e-6 × (1 + 0.0004 × 180) ≈
            // 1.179e-6 Ω·m.
            double resistivityAmbient = resistivity20 * (1.0 + effectiveTcr * (inputs.AmbientTemperatureC - 20.0));
            double resistivityTarget = resistivityAmbient * (1.0 + effectiveTcr * (targetTemperatureC - inputs.AmbientTemperatureC));
            double heatedLengthM = inputs.HeatedLengthMm / 1000.0;

            // Only the heated span uses hot resistivity. For example, 500 mm of gauge 30 (0.0100
            // in, area ≈ 5.07e-8 m²) at 1.179e-6 Ω·m gives about 11.6 Ω.
            result.HeatedResistanceOhms = (resistivityTarget * heatedLengthM) / wireAreaM2;
            if (result.HeatedResistanceOhms <= 0.0)
            {
                result.Errors.Add("Failed to calculate a valid heated resistance.");
                return result;
            }

            double leadResistanceOhms = 0.0;
            // A positive override takes precedence over computing the leads from length and gauge;
            // with neither, the leads add nothing.
            if (inputs.LeadResistanceOverrideOhms > 0.0)
            {
                leadResistanceOhms = inputs.LeadResistanceOverrideOhms;
                if (inputs.LeadLengthMm > 0.0 || inputs.LeadGauge > 0)
                {
                    result.Warnings.Add("Lead resistance override is active; lead length and lead gauge are ignored.");
                }
            }
            else if (inputs.LeadLengthMm > 0.0)
            {
                // Leads default to the heating wire's gauge, and their resistivity is used as
                // given, with no temperature correction.
                int effectiveLeadGauge = inputs.LeadGauge > 0 ? inputs.LeadGauge : inputs.WireGauge;
                if (!TryGetCrossSectionAreaM2(effectiveLeadGauge, out double leadAreaM2))
                {
                    result.Errors.Add($"Invalid lead gauge '{effectiveLeadGauge}'.");
                    return result;
                }

                double leadLengthM = inputs.LeadLengthMm / 1000.0;
                leadResistanceOhms = (inputs.LeadResistivity * leadLengthM) / leadAreaM2;
            }

            result.TotalResistanceOhms = result.HeatedResistanceOhms + leadResistanceOhms;

            // A planned feed of zero or less falls back to the material's base feed from the
            // library, converted to mm/min.
            double targetFeed = inputs.PlannedFeedRateMmPerMin > 0.0
                ? inputs.PlannedFeedRateMmPerMin
                : HotwireMaterialLibrary.GetBaseFeedRateMmPerMin(inputs.Material);

            if (targetFeed <= 0.0)
            {
                result.Errors.Add("Provide a Planned Feed or set a positive base feed rate for the material.");
                return result;
            }

            result.PlannedFeedRateMmPerMin = targetFeed;

            if (inputs.Material.energyPerMM <= 0.0)
            {
                result.Errors.Add("Material energyPerMM must be greater than zero to calculate electrical power.");
                return result;
            }

            // energyPerMM times feed in mm per second gives watts: 0.6 × 600 / 60 = 6 W.
            result.HeatedPowerW = inputs.Material.energyPerMM * targetFeed / 60.0;
            if (result.HeatedPowerW <= 0.0)
            {
                result.Errors.Add("Failed to calculate a valid heated power target.");
                return result;
            }

            result.PowerPerMeterW = result.HeatedPowerW / Math.Max(1e-9, heatedLengthM);
            // Current is sized so the heated span alone dissipates the target power, while voltage
            // spans the total resistance, so leads raise the voltage but not the current. With 6 W
            // into 11.6 Ω, I ≈ 0.72 A and V ≈ 8.4 V without leads.
            result.CurrentA = Math.Sqrt(result.HeatedPowerW / result.HeatedResistanceOhms);
            result.VoltageV = result.CurrentA * result.TotalResistanceOhms;

            // A limit of zero or less means no limit. Starting at infinity lets each positive
            // limit only lower the allowed current, and the voltage cap becomes a current cap
            // through the total resistance.
            double allowableCurrent = double.PositiveInfinity;
            if (inputs.PsuMaxCurrent > 0.0)
            {
                allowableCurrent = Math.Min(allowableCurrent, inputs.PsuMaxCurrent);
            }

            if (inputs.PsuMaxVoltage > 0.0)
            {
                allowableCurrent = Math.Min(allowableCurrent, inputs.PsuMaxVoltage / Math.Max(1e-9, result.TotalResistanceOhms));
            }

            // The 1e-9 margin keeps a current equal to the limit, up to rounding, counted as
            // within limits.
            result.WithinPsuLimits = result.CurrentA <= allowableCurrent + 1e-9;
            result.SuggestedCurrentA = double.IsPositiveInfinity(allowableCurrent)
                ? result.CurrentA
                : Math.Min(result.CurrentA, allowableCurrent);
            result.SuggestedVoltageV = result.SuggestedCurrentA * result.TotalResistanceOhms;

            if (!result.WithinPsuLimits)
            {
                // Power falls with the square of current: a 5 V cap on 11.6 Ω allows about 0.43 A,
                // which leaves roughly 2.1 W in the heated span.
                double suggestedHeatedPowerW = result.SuggestedCurrentA * result.SuggestedCurrentA * result.HeatedResistanceOhms;
                result.Warnings.Add(
                    $"Required electrical load exceeds PSU limits. At the suggested current, heated power drops to {suggestedHeatedPowerW:0.###} W.");
            }

            return result;
        }

        /// <summary>
        /// Inverse of the power step in Evaluate: power over energy per millimetre gives mm per
        /// second, and times 60 gives mm/min, so 6 W at 0.6 gives 600. Non-positive inputs give 0.
        /// </summary>
        public static double ComputePowerLimitedFeedMmPerMin(double availablePowerW, double energyPerMm)
        {
            if (availablePowerW <= 0.0 || energyPerMm <= 0.0)
            {
                return 0.0;
            }

            return (availablePowerW / energyPerMm) * 60.0;
        }

        /// <summary>
        /// Returns the first entry whose key the trimmed name starts with, so 'Kanthal A1' maps to
        /// Kanthal. A null or blank name silently yields Nichrome, while an unmatched name yields
        /// Nichrome with a warning.
        /// </summary>
        private static WireMaterialSpec ResolveWireMaterial(string name, HotwireElectricalResult result)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                string trimmed = name.Trim();
                foreach (var kvp in WireMaterials)
                {
                    if (trimmed.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        return kvp.Value;
                    }
                }

                result.Warnings.Add($"Unknown wire material '{name}'. Falling back to Nichrome properties.");
            }

            return WireMaterials["nichrome"];
        }

        private static bool TryGetCrossSectionAreaM2(int wireGauge, out double areaM2)
        {
            areaM2 = 0.0;
            if (!WireDiameterTableInches.TryGetValue(wireGauge, out double diameterInches))
            {
                return false;
            }

            // Converts inches to metres, then applies π r²; gauge 30 gives a 0.000254 m diameter
            // and about 5.07e-8 m².
            double diameterM = diameterInches * 0.0254;
            areaM2 = Math.PI * Math.Pow(diameterM * 0.5, 2.0);
            return areaM2 > 0.0;
        }

        private sealed class WireMaterialSpec
        {
            public WireMaterialSpec(string name, double resistivity20, double defaultTcr)
            {
                Name = name;
                Resistivity20 = resistivity20;
                DefaultTcr = defaultTcr;
            }

            public string Name { get; }
            public double Resistivity20 { get; }
            public double DefaultTcr { get; }
        }
    }
}
