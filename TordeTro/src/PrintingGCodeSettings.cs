using System;
using System.Text;
using Rhino.Geometry;

namespace TordeTro
{
    public class PrintingGCodeSettings : BaseGCodeSettings
    {
        public double BedTemp { get; set; }
        public double ExtruderTemp { get; set; }

        public double FilamentDiameter { get; set; }
        public double NozzleDiameter { get; set; }
        public double LayerHeight { get; set; }
        public double ExtrusionWidth { get; set; } = 0.0; // if >0 use this instead of nozzle+ratio
        public double FlowMultiplier { get; set; } = 1.0;   // user tuning
        public double MaxVolumetricRate { get; set; } = 12.0; // mm^3/s, 0 = disabled
        /// <summary>
        /// This is changed only by InitializeGCodeStream, UpdateExtrusion and Duplicate.
        /// </summary>
        public double ExtrusionAmount { get; private set; } = 0.0;

        public bool UseRelativeExtrusion { get; set; } = false; // M83 vs M82
        public int DefaultFanPwm { get; set; } = -1;            // 0..255, -1 to ignore
        public int ActiveFanPwm { get; set; } = -1;             // runtime state

        public double ActiveExtruderTemp { get; set; } = double.NaN; // runtime state

        // ---- Material profiles ----
        public PrintingMaterial Material { get; set; } = PrintingMaterial.PLA;

        // When true, computes a max volumetric automatically from flow sensitivity:
        // Q_max ≈ base(material) × (nozzle/nozzleRef)^k × tempFactor(temp - tempRef)
        public bool AutoMaxVolumetric { get; set; } = false;
        public double NozzleRefDiameter { get; set; } = 0.4; // mm
        public double NozzleFlowExponent { get; set; } = 1.0; // ~1.0 for FDM; 1.8 for • LFAM (not here)
        public double TempGainPerDeg { get; set; } = 0.01;    // +1%/°C above base temp (clamped)

        // ---------------- FDM Extensions ----------------
        public bool EnableRetraction { get; set; } = false;          // master toggle
        public double RetractionLength { get; set; } = 0.8;          // mm (direct-drive typical 0.5–1.2 mm)
        public double RetractionSpeed { get; set; } = 30.0 * 60.0;   // mm/min (30 mm/s default)
        public double MinTravelBeforeRetract { get; set; } = 2.0;    // mm
        public double ZHopHeight { get; set; } = 0.4;                // mm; 0 disables Z-hop
        public double ZHopSpeed { get; set; } = 20.0 * 60.0;         // mm/min for Z move
        public double CoastingDistance { get; set; } = 0.0;          // mm of negative E at line end
        public double WipeDistance { get; set; } = 0.0;              // mm travel along move dir before retract
        public bool UseSafeHeightForTravels { get; set; } = false;   // raise Z to Safe Height on long travels
        public bool EnableCornerCompensation { get; set; } = false;  // slow down & adjust flow on sharp corners
        public double CornerAngleThresholdDeg { get; set; } = 60.0;  // angle at/above which to act
        public double CornerSpeedScale { get; set; } = 0.70;         // slowdown multiplier at corner
        public double CornerFlowScale { get; set; } = 1.00;          // flow multiplier at corner (e.g., 1.00 ~ none)
        public bool EnableArcFittingFDM { get; set; } = false;       // fit G2/G3 for FDM toolpaths
        public double ArcFitToleranceFDM { get; set; } = 0.05;       // mm; max deviation from 3-pt arc



        public override BaseGCodeSettings Duplicate()
        {
            // Every setting, including runtime state and the extrusion total, is carried over. The
            // GCode text goes into a new StringBuilder, so later appends to the copy do not touch
            // this instance. Any property added to the class has to be added here as well.
            return new PrintingGCodeSettings
            {
                FeedRate = FeedRate,
                CoordMode = CoordMode,
                Plane = Plane,
                Unit = Unit,
                CurrentPosition = CurrentPosition,
                SafeHeight = SafeHeight,
                BedTemp = BedTemp,
                ExtruderTemp = ExtruderTemp,
                FilamentDiameter = FilamentDiameter,
                NozzleDiameter = NozzleDiameter,
                LayerHeight = LayerHeight,
                ExtrusionWidth = ExtrusionWidth,
                FlowMultiplier = FlowMultiplier,
                MaxVolumetricRate = MaxVolumetricRate,
                UseRelativeExtrusion = UseRelativeExtrusion,
                ExtrusionAmount = ExtrusionAmount,
                DefaultFanPwm = DefaultFanPwm,
                ActiveFanPwm = ActiveFanPwm,
                ActiveExtruderTemp = ActiveExtruderTemp,
                Material = Material,
                AutoMaxVolumetric = AutoMaxVolumetric,
                NozzleRefDiameter = NozzleRefDiameter,
                NozzleFlowExponent = NozzleFlowExponent,
                TempGainPerDeg = TempGainPerDeg,
                EnableRetraction = EnableRetraction,
                RetractionLength = RetractionLength,
                RetractionSpeed = RetractionSpeed,
                MinTravelBeforeRetract = MinTravelBeforeRetract,
                ZHopHeight = ZHopHeight,
                ZHopSpeed = ZHopSpeed,
                CoastingDistance = CoastingDistance,
                WipeDistance = WipeDistance,
                UseSafeHeightForTravels = UseSafeHeightForTravels,
                EnableCornerCompensation = EnableCornerCompensation,
                CornerAngleThresholdDeg = CornerAngleThresholdDeg,
                CornerSpeedScale = CornerSpeedScale,
                CornerFlowScale = CornerFlowScale,
                EnableArcFittingFDM = EnableArcFittingFDM,
                ArcFitToleranceFDM = ArcFitToleranceFDM,
                IncludeHoming = IncludeHoming,
                GCode = new System.Text.StringBuilder(GCode.ToString())
            };
        }

        public override void InitializeGCodeStream()
        {
            var startGCode = new StringBuilder();
            // Resetting these three values makes a reused instance start from the same state as a
            // new one. ActiveFanPwm has to be set before the fan line below reads it.
            ExtrusionAmount = 0.0;
            ActiveExtruderTemp = ExtruderTemp;
            ActiveFanPwm = ClampFanPwm(DefaultFanPwm);

            // Home (optional)
            if (IncludeHoming)
                startGCode.AppendLine("G28 ; Home all axes");

            // Units
            startGCode.AppendLine(Unit == Units.Metric
                ? "G21 ; Set units to millimeters"
                : "G20 ; Set units to inches");

            // Positioning
            startGCode.AppendLine(CoordMode == CoordinateMode.Absolute
                ? "G90 ; Set to Absolute Positioning"
                : "G91 ; Set to Incremental Positioning");

            // Plane
            startGCode.AppendLine(Plane == PlaneSelection.XY ? "G17 ; Select XY Plane" :
                                  Plane == PlaneSelection.ZX ? "G18 ; Select ZX Plane" :
                                                      /* YZ */ "G19 ; Select YZ Plane");

            // Temps
            startGCode.AppendLine(FormattableString.Invariant($"M140 S{BedTemp} ; Set bed temperature"));
            // Only the M104 target is sent, with no wait for the nozzle to heat.
            startGCode.AppendLine(FormattableString.Invariant($"M104 S{ExtruderTemp} ; Set extruder temperature"));

            // Fan default (optional)
            if (ActiveFanPwm >= 0)
            {
                // PWM 0 writes M107 instead of "M106 S0". The fan line is written only when the
                // clamped value is 0..255, and -1 skips it.
                startGCode.AppendLine(
                    ActiveFanPwm == 0
                    ? "M107 ; Set part cooling fan off"
                    : $"M106 S{ActiveFanPwm} ; Set part cooling fan");
            }

            // Feed rate
            startGCode.AppendLine(FormattableString.Invariant($"F{FeedRate:F2} ; Set feed rate"));

            // Header comments
            startGCode.AppendLine($"; Filament Diameter: {FilamentDiameter}mm");
            startGCode.AppendLine($"; Nozzle Diameter: {NozzleDiameter}mm");
            startGCode.AppendLine($"; Layer Height: {LayerHeight}mm");
            if (ExtrusionWidth > 0) startGCode.AppendLine($"; Extrusion Width: {ExtrusionWidth}mm");

            // Extrusion mode and zero E
            startGCode.AppendLine(UseRelativeExtrusion
                ? "M83 ; Relative extrusion"
                : "M82 ; Absolute extrusion");
            // E is zeroed after the extrusion mode is chosen, so the counter on the machine starts
            // at 0, matching the reset of ExtrusionAmount.
            startGCode.AppendLine("G92 E0 ; Zero the extruder");

            startGCode.AppendLine($"; Material: {Material}");
            if (AutoMaxVolumetric)
            {
                startGCode.AppendLine($"; Auto Max Volumetric: ON (approx)");
                // This is the value the estimator computes, capped by MaxVolumetricRate when that
                // is above 0.
                startGCode.AppendLine($"; Effective Max Volumetric: {GetEffectiveMaxVolumetricRate():0.###} mm^3/s");
            }
            else
            {
                // A value of zero or below is labelled "disabled", matching how the estimator
                // treats it.
                startGCode.AppendLine($"; Max Volumetric: {(MaxVolumetricRate > 0 ? MaxVolumetricRate.ToString("0.###") : "disabled")} mm^3/s");
            }
            // This replaces any G-code gathered earlier instead of appending to it.
            GCode = startGCode;
        }

        /// <summary>
        /// The amount is added with no check, so negative values lower the total. In absolute (M82)
        /// mode this running total is the E position.
        /// </summary>
        public void UpdateExtrusion(double amount)
        {
            ExtrusionAmount += amount;
        }

        /// <summary>
        /// The floor of 0.01 mm keeps the width positive when NozzleDiameter is zero or negative.
        /// Example: a 0.4 nozzle with no explicit width gives 0.42 mm.
        /// </summary>
        public double EffectiveLineWidth()
        {
            // If left at 0, default to ~1.05 × nozzle (reasonable for an isolated bead)
            return ExtrusionWidth > 0 ? ExtrusionWidth : Math.Max(0.01, NozzleDiameter * 1.05);
        }

        /// <summary>
        /// Any negative input collapses to -1, the "ignore" marker, and values above 255 are capped
        /// at 255. The method never raises zero.
        /// </summary>
        private static int ClampFanPwm(int pwm)
        {
            if (pwm < 0) return -1;     // ignored
            if (pwm > 255) return 255;
            return pwm;
        }

        // Approximate “safe/maximum” volumetric for materials; will only kick in if AutoMaxVolumetric == true.
        public double GetEffectiveMaxVolumetricRate()
        {
            // When auto mode is off, the stored value is returned as it is, so 0 or a negative
            // value comes back unchanged rather than being clamped.
            if (!AutoMaxVolumetric)
                return MaxVolumetricRate; // may be 0 => disabled

            // Base values by material (mm^3/s) at the reference nozzle diameter & nominal temps.
            // These are "mid" values; tweak to your printers.
            double baseQRefNozzle = Material switch
            {
                PrintingMaterial.PLA => 12.0,
                PrintingMaterial.PETG => 10.0,
                PrintingMaterial.ABS => 9.0,
                PrintingMaterial.ASA => 9.0,
                PrintingMaterial.Nylon => 8.0,
                PrintingMaterial.TPU => 6.0, // viscous, lower speed
                _ => 10.0
            };

            // Nominal reference temps for each material (the "temp" that mid-base assumes)
            double tRef = Material switch
            {
                PrintingMaterial.PLA => 205,
                PrintingMaterial.PETG => 240,
                PrintingMaterial.ABS => 245,
                PrintingMaterial.ASA => 250,
                PrintingMaterial.Nylon => 255,
                PrintingMaterial.TPU => 225,
                _ => 220
            };

            // Nozzle area scaling: Q ∝ D^k  (k≈1 for FDM, k≈1.8 for LFAM)
            double dRef = Math.Max(0.05, NozzleRefDiameter);
            // Both diameters are floored at 0.05 mm and the exponent at 0.1, so a zero or negative
            // setting cannot divide by zero or invert the scaling. Example: a 0.6 nozzle against a
            // 0.4 reference with k=1 gives 1.5, and with k=1.8 gives about 2.07.
            double nozzleFactor = Math.Pow(Math.Max(0.05, NozzleDiameter) / dRef, Math.Max(0.1, NozzleFlowExponent));

            // Temperature factor: +gain per °C above reference (clamped -50%..+30%)
            double dT = ExtruderTemp - tRef;
            // The bump from temperature is clamped to -50%..+30% before adding 1, so tempFactor
            // stays in 0.5..1.3. Example: PLA at 215 °C with 0.01/°C gives dT=10 and a factor of
            // 1.10, while 260 °C gives dT=55 and a raw 0.55 that clamps to 1.30.
            double tempFactor = 1.0 + Math.Max(-0.5, Math.Min(0.30, dT * TempGainPerDeg));

            // Example: a PLA base of 12 with a 0.6 nozzle (1.5) at 215 °C (1.10) gives q = 19.8
            // mm^3/s before the user cap is applied.
            double q = baseQRefNozzle * nozzleFactor * tempFactor;

            // If user provided an explicit value smaller than our estimate, respect it.
            if (MaxVolumetricRate > 0)
                q = Math.Min(q, MaxVolumetricRate);

            // The result never goes below zero. A zero result reads as "disabled", the same
            // meaning MaxVolumetricRate gives to 0.
            return Math.Max(0.0, q);
        }
    }
}
