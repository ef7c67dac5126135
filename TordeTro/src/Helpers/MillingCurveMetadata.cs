using System;
using Rhino.Geometry;

namespace TordeTro.Helpers
{
  /// <summary>
  /// Reads milling metadata (CutZ, FeedScale, DepthScale, MillingMarkType, SurfaceProjected, ...)
  /// from a curve's UserDictionary, the milling counterpart of FDMCurveMetadata. Errors give a
  /// missing value.
  /// </summary>
  internal static class MillingCurveMetadata
  {
    public static double? ReadDouble(Curve curve, string key) => FDMCurveMetadata.ReadDouble(curve, key);

    public static string ReadString(Curve curve, string key) => FDMCurveMetadata.ReadString(curve, key);

    public static bool? ReadBool(Curve curve, string key)
    {
      try
      {
        if (curve == null || !curve.UserDictionary.ContainsKey(key)) return null;
        object value = curve.UserDictionary[key];
        if (value is bool b) return b;
        if (value is int i) return i != 0;
        if (value is string text && bool.TryParse(text, out bool parsed)) return parsed;
      }
      catch
      {
      }
      return null;
    }
  }
}
