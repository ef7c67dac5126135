/*
 * Stores laser cutting and export attributes on a Rhino curve's UserDictionary under fixed keys
 * and reads them back, then derives an effective layer name and color from whatever is present.
 * Writers set only the values they are given and clamp scales and line weight to zero or more.
 * Readers accept several stored types, swallow exceptions, and return null or a caller default
 * when a key is missing or unreadable. Explicit layer and color entries take priority over names
 * and colors inferred from the operation type.
 */
using Rhino.Geometry;
using System.Drawing;

namespace TordeTro.Helpers
{
    public static class LaserCurveMetadata
    {
        /// <summary>
        /// Writers and readers share these key names; changing one hides values stored under the
        /// old name from these readers.
        /// </summary>
        public const string PowerScaleKey = "PowerScale";
        public const string SpeedScaleKey = "SpeedScale";
        public const string PassIndexKey = "PassIndex";
        public const string OperationTypeKey = "OperationType";
        public const string LayerNameKey = "LayerName";
        public const string ColorArgbKey = "ColorArgb";
        public const string LineWeightMmKey = "LineWeightMm";

        /// <summary>
        /// An optional argument left null or blank leaves any existing entry for its key untouched
        /// rather than clearing it.
        /// </summary>
        public static void Annotate(
            Curve curve,
            string operationType,
            int? passIndex = null,
            double? powerScale = null,
            double? speedScale = null)
        {
            if (curve == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(operationType))
            {
                TrySet(curve, OperationTypeKey, operationType);
            }

            if (passIndex.HasValue)
            {
                TrySet(curve, PassIndexKey, passIndex.Value);
            }

            if (powerScale.HasValue)
            {
                TrySet(curve, PowerScaleKey, ClampNonNegative(powerScale.Value));
            }

            if (speedScale.HasValue)
            {
                TrySet(curve, SpeedScaleKey, ClampNonNegative(speedScale.Value));
            }
        }

        public static void AnnotateExportStyle(
            Curve curve,
            string layerName = null,
            Color? color = null,
            double? lineWeightMm = null)
        {
            if (curve == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(layerName))
            {
                TrySet(curve, LayerNameKey, layerName.Trim());
            }

            if (color.HasValue)
            {
                // Color is stored as its packed ARGB integer. ReadColor rebuilds it through
                // Color.FromArgb, so a named color such as Red comes back with the same ARGB value
                // but not as the named color.
                TrySet(curve, ColorArgbKey, color.Value.ToArgb());
            }

            if (lineWeightMm.HasValue)
            {
                TrySet(curve, LineWeightMmKey, ClampNonNegative(lineWeightMm.Value));
            }
        }

        /// <summary>
        /// Returns defaultValue, which is 1.0 unless given, when the key is absent or holds a value
        /// ReadDouble cannot convert.
        /// </summary>
        public static double ReadPowerScale(Curve curve, double defaultValue = 1.0)
        {
            return ReadDouble(curve, PowerScaleKey) ?? defaultValue;
        }

        public static double ReadSpeedScale(Curve curve, double defaultValue = 1.0)
        {
            return ReadDouble(curve, SpeedScaleKey) ?? defaultValue;
        }

        public static int? ReadPassIndex(Curve curve)
        {
            return ReadInt(curve, PassIndexKey);
        }

        /// <summary>
        /// Returns the stored value's string form whatever its type, or null when the key is
        /// absent.
        /// </summary>
        public static string ReadOperationType(Curve curve)
        {
            try
            {
                if (curve?.UserDictionary != null && curve.UserDictionary.ContainsKey(OperationTypeKey))
                {
                    return curve.UserDictionary[OperationTypeKey]?.ToString();
                }
            }
            catch
            {
            }

            return null;
        }

        public static string ReadLayerName(Curve curve)
        {
            try
            {
                if (curve?.UserDictionary != null && curve.UserDictionary.ContainsKey(LayerNameKey))
                {
                    return curve.UserDictionary[LayerNameKey]?.ToString();
                }
            }
            catch
            {
            }

            return null;
        }

        public static Color? ReadColor(Curve curve)
        {
            int? argb = ReadInt(curve, ColorArgbKey);
            if (!argb.HasValue)
            {
                return null;
            }

            try
            {
                return Color.FromArgb(argb.Value);
            }
            catch
            {
                return null;
            }
        }

        public static double? ReadLineWeightMm(Curve curve)
        {
            return ReadDouble(curve, LineWeightMmKey);
        }

        /// <summary>
        /// An explicit layer wins. Otherwise the name is built from the prefix and the sanitized
        /// operation, so 'Score line' gives 'Laser_Score_line' and no operation gives
        /// 'Laser_Contour'.
        /// </summary>
        public static string GetEffectiveLayerName(Curve curve, string defaultPrefix = "Laser")
        {
            string explicitLayer = ReadLayerName(curve);
            if (!string.IsNullOrWhiteSpace(explicitLayer))
            {
                return explicitLayer.Trim();
            }

            string operation = ReadOperationType(curve);
            if (string.IsNullOrWhiteSpace(operation))
            {
                return defaultPrefix + "_Contour";
            }

            return defaultPrefix + "_" + SanitizeLayerToken(operation);
        }

        public static Color GetEffectiveColor(Curve curve)
        {
            Color? explicitColor = ReadColor(curve);
            if (explicitColor.HasValue)
            {
                return explicitColor.Value;
            }

            return GetDefaultColor(ReadOperationType(curve));
        }

        /// <summary>
        /// Checks run in order and match substrings after lowercasing, so earlier groups win:
        /// 'engrave cut' is Blue and 'score cut' is DarkOrange. Blank input gives Red, and text
        /// matching no group gives Black.
        /// </summary>
        public static Color GetDefaultColor(string operationType)
        {
            if (string.IsNullOrWhiteSpace(operationType))
            {
                return Color.Red;
            }

            string op = operationType.Trim().ToLowerInvariant();
            if (op.Contains("mark") || op.Contains("engrave"))
            {
                return Color.Blue;
            }
            if (op.Contains("raster"))
            {
                return Color.Gray;
            }
            if (op.Contains("hatch") || op.Contains("fill"))
            {
                return Color.ForestGreen;
            }
            if (op.Contains("score"))
            {
                return Color.DarkOrange;
            }
            if (op.Contains("contour") || op.Contains("cut") || op.Contains("outline"))
            {
                return Color.Red;
            }

            return Color.Black;
        }

        public static string SanitizeLayerToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Layer";
            }

            // Each listed punctuation character, and then each space, becomes an underscore, so
            // 'Cut: 1/2' becomes 'Cut__1_2'; blank input gives 'Layer'.
            char[] chars = value.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if ("<>/\\\":;?*|=,".IndexOf(chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }

            return new string(chars).Replace(' ', '_');
        }

        /// <summary>
        /// Accepts double, float and int directly and parses strings with the current culture; any
        /// other type, a failed parse or an exception yields null.
        /// </summary>
        private static double? ReadDouble(Curve curve, string key)
        {
            try
            {
                if (curve?.UserDictionary != null && curve.UserDictionary.ContainsKey(key))
                {
                    object value = curve.UserDictionary[key];
                    if (value is double d)
                    {
                        return d;
                    }
                    if (value is float f)
                    {
                        return f;
                    }
                    if (value is int i)
                    {
                        return i;
                    }
                    if (value is string s && double.TryParse(s, out double parsed))
                    {
                        return parsed;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A long is narrowed by cast and a double is rounded with Math.Round's default to-even
        /// rule, so 2.5 reads as 2 and 3.5 as 4; strings must parse as integers.
        /// </summary>
        private static int? ReadInt(Curve curve, string key)
        {
            try
            {
                if (curve?.UserDictionary != null && curve.UserDictionary.ContainsKey(key))
                {
                    object value = curve.UserDictionary[key];
                    if (value is int i)
                    {
                        return i;
                    }
                    if (value is long l)
                    {
                        return (int)l;
                    }
                    if (value is double d)
                    {
                        return (int)System.Math.Round(d);
                    }
                    if (value is string s && int.TryParse(s, out int parsed))
                    {
                        return parsed;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Doubles, ints and strings use their typed Set overloads; anything else is stored as its
        /// string, or as an empty string for null. Any exception is swallowed, so a failed write
        /// leaves no trace.
        /// </summary>
        private static void TrySet(Curve curve, string key, object value)
        {
            try
            {
                switch (value)
                {
                    case double d:
                        curve.UserDictionary.Set(key, d);
                        break;
                    case int i:
                        curve.UserDictionary.Set(key, i);
                        break;
                    case string s:
                        curve.UserDictionary.Set(key, s);
                        break;
                    default:
                        curve.UserDictionary.Set(key, value?.ToString() ?? string.Empty);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used only on scales and line weights, so negative inputs are stored as 0 rather than
        /// rejected.
        /// </summary>
        private static double ClampNonNegative(double value)
        {
            return value < 0.0 ? 0.0 : value;
        }
    }
}
