/*
 * Reads and writes per-curve FDM attributes stored in a curve's UserDictionary. Set stores
 * doubles, ints and bools as they are, widens floats to double, and stores anything else as its
 * string. The readers accept those stored types and parse strings back into numbers. Every access
 * swallows exceptions, so a failed write leaves the curve as it was and a failed read returns
 * null.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace TordeTro.Helpers
{
  internal static class FDMCurveMetadata
  {
    /// <summary>
    /// CopyKnown transfers only these keys; any other key on the source is not copied.
    /// </summary>
    private static readonly string[] KnownKeys =
    {
      "LayerHeight", "LineWidth", "SpeedScale", "FlowScale", "FanPWM",
      "IsBridge", "IsTop", "BridgeTemperature",
      "OperationType", "LayerGroup", "ModifierType", "ContinuousGroup", "ContinuousGroupEnd",
      "PulseValue", "PaintInfluence", "ImageValue", "ScanlineMode",
      "Pattern", "Amplitude", "Wavelength", "ZAmplitude",
      "ClampToGuideZ", "NormalOffset",
      "FuzzySideAmplitude", "FuzzyZAmplitude",
      "BeadIndex", "ResidualWidth", "BeadLoadTarget", "TargetVolumetricRate",
      "LocalVolumetricCapacity", "CapacityFactor",
      "SlopeAngleDeg", "TurnRateDegPerMM",
      "SlopeCapacityFactor", "CurvatureCapacityFactor",
      "CoolingCapacityFactor", "ClearanceCapacityFactor",
      "LimitingCapacityFactor", "CapacityLimiter",
      "BeadLoadAchieved",
      "OverhangSeverity", "SupportSeverity"
    };

    /// <summary>
    /// With overwrite false, keys already on the destination keep their value. Values pass through
    /// Set, so they are stored in its type rules.
    /// </summary>
    public static void CopyKnown(Curve source, Curve destination, bool overwrite = true)
    {
      if (source == null || destination == null) return;
      foreach (string key in KnownKeys)
      {
        try
        {
          if (!source.UserDictionary.ContainsKey(key)) continue;
          if (!overwrite && destination.UserDictionary.ContainsKey(key)) continue;
          Set(destination, key, source.UserDictionary[key]);
        }
        catch
        {
        }
      }
    }

    public static void Set(Curve curve, string key, object value)
    {
      // A null value is ignored and does not remove an existing key.
      if (curve == null || value == null) return;
      try
      {
        if (value is double doubleValue) curve.UserDictionary.Set(key, doubleValue);
        else if (value is float floatValue) curve.UserDictionary.Set(key, (double)floatValue);
        else if (value is int intValue) curve.UserDictionary.Set(key, intValue);
        else if (value is bool boolValue) curve.UserDictionary.Set(key, boolValue);
        else curve.UserDictionary.Set(key, value.ToString());
      }
      catch
      {
      }
    }

    /// <summary>
    /// Every curve gets the same group name, and only the last is flagged as the end; three curves
    /// get end flags 0, 0 and 1.
    /// </summary>
    public static void MarkContinuousGroup(IList<Curve> curves, string group)
    {
      if (curves == null || curves.Count == 0) return;
      for (int i = 0; i < curves.Count; i++)
      {
        Set(curves[i], "ContinuousGroup", group);
        Set(curves[i], "ContinuousGroupEnd", i == curves.Count - 1 ? 1 : 0);
      }
    }

    public static void SetOperationOrModifier(Curve curve, string name)
    {
      if (curve == null) return;
      try
      {
        // The first name given becomes OperationType, and later names go to ModifierType, each
        // replacing the previous modifier.
        if (curve.UserDictionary.ContainsKey("OperationType"))
          Set(curve, "ModifierType", name);
        else
          Set(curve, "OperationType", name);
      }
      catch
      {
      }
    }

    public static double? ReadDouble(Curve curve, string key)
    {
      try
      {
        if (curve == null || !curve.UserDictionary.ContainsKey(key)) return null;
        object value = curve.UserDictionary[key];
        if (value is double d) return d;
        if (value is float f) return f;
        if (value is int i) return i;
        // double.TryParse without a culture argument parses with the current culture.
        if (value is string text && double.TryParse(text, out double parsed)) return parsed;
      }
      catch
      {
      }
      return null;
    }

    public static int? ReadInt(Curve curve, string key)
    {
      double? value = ReadDouble(curve, key);
      // Math.Round defaults to rounding halves to even, so a stored 2.5 reads as 2 and 3.5 as 4.
      return value.HasValue ? (int)Math.Round(value.Value) : (int?)null;
    }

    public static string ReadString(Curve curve, string key)
    {
      try
      {
        if (curve == null || !curve.UserDictionary.ContainsKey(key)) return null;
        // Non-string values come back as their ToString text, for example a stored double.
        return curve.UserDictionary[key]?.ToString();
      }
      catch
      {
        return null;
      }
    }
  }
}
