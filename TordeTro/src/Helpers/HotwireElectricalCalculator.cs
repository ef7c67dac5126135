/*
 * Holds the inputs and outputs of a hotwire electrical calculation as plain property bags. The
 * only logic is the Success flag.
 */
using System.Collections.Generic;

namespace TordeTro.Helpers
{
  public sealed class HotwireElectricalInputs
  {
    public HotwireMaterial Material { get; set; }
    public string WireMaterialName { get; set; } = "Nichrome";
    public int WireGauge { get; set; }
    public double HeatedLengthMm { get; set; }
    public double AmbientTemperatureC { get; set; } = 20.0;
    public double TemperatureCoefficientOverride { get; set; } = 0.0;
    public double PsuMaxVoltage { get; set; } = 24.0;
    public double PsuMaxCurrent { get; set; } = 20.0;
    public double LeadLengthMm { get; set; } = 0.0;
    public double LeadResistivity { get; set; } = 1.68e-8;
    public int LeadGauge { get; set; } = 0;
    public double LeadResistanceOverrideOhms { get; set; } = 0.0;
    public double PlannedFeedRateMmPerMin { get; set; } = 0.0;
  }

  public sealed class HotwireElectricalResult
  {
    /// <summary>
    /// Success is derived: it is true exactly when Errors is empty, and warnings never affect it.
    /// </summary>
    public bool Success => Errors.Count == 0;
    /// <summary>
    /// Errors and Warnings are get-only and created with the object, so they are never null;
    /// callers fill them by adding entries.
    /// </summary>
    public List<string> Errors { get; } = new List<string>();
    public List<string> Warnings { get; } = new List<string>();

    public double CurrentA { get; set; }
    public double VoltageV { get; set; }
    public double HeatedResistanceOhms { get; set; }
    public double TotalResistanceOhms { get; set; }
    public double HeatedPowerW { get; set; }
    public double PowerPerMeterW { get; set; }
    public bool WithinPsuLimits { get; set; }

    public double SuggestedCurrentA { get; set; }
    public double SuggestedVoltageV { get; set; }

    public double PlannedFeedRateMmPerMin { get; set; }
    public double TargetTemperatureC { get; set; }
    public double EffectiveTemperatureCoefficient { get; set; }
  }

}
