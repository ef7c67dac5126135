/*
 * Builds an EndmillTool from one JSON object. Each field is read with a default or left unset when
 * absent, and some fields accept an alternate key. Numbers may arrive as JSON numbers or as
 * numeric strings. The result is clamped to working ranges before ToolGenerator builds geometry
 * for the parsed tool type.
 */
#nullable enable
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TordeTro.Tools
{
    public static class ToolLibraryDeserializer
    {
        public static EndmillTool FromJson(JObject json)
        {
            if (json is null) throw new ArgumentNullException(nameof(json));

            var tool = new EndmillTool();

            tool.Name = json.Value<string>("name") ?? "Tool";
            tool.ToolNumber = json.Value<int?>("toolNumber") ?? 1;
            // 'toolType' is preferred over 'type'; text that names no EndmillToolType falls back
            // to Flat, and case is ignored.
            var typeStr = json.Value<string>("toolType") ?? json.Value<string>("type") ?? "Flat";
            tool.ToolType = ParseEnum(typeStr, EndmillToolType.Flat);

            tool.Diameter = TryDouble(json, "diameter", out var d) ? d : 6.0;
            tool.Length = TryDouble(json, "length", out var l) ? l : 30.0;

            var legacyFlutes = json.Value<int?>("flutes");
            // 'fluteCount' wins over the older 'flutes' key; with neither present the count is 2.
            var fluteCount   = json.Value<int?>("fluteCount") ?? legacyFlutes ?? 2;
            tool.FluteCount = Math.Max(1, fluteCount);
            tool.ToolMaterial = ParseEnum(json.Value<string>("toolMaterial"), ToolMaterial.HSS);
            tool.ToolCoating = ParseEnum(json.Value<string>("toolCoating"), ToolCoating.Uncoated);
            if (TryDouble(json, "fillet", out var fillet)) tool.Fillet = fillet;
            // If 'chamferAngle' is missing or unparsable, 'angle' is tried into the same variable;
            // with neither, ChamferAngle keeps its default.
            if (TryDouble(json, "chamferAngle", out var chamfer) || TryDouble(json, "angle", out chamfer)) tool.ChamferAngle = chamfer;
            if (TryDouble(json, "stickOut", out var so))    tool.StickOut = so;
            if (TryDouble(json, "helixAngle", out var hx))  tool.HelixAngle = hx;
            if (TryDouble(json, "maxRPM", out var mrpm))    tool.MaxRPM = mrpm;
            if (TryDouble(json, "maxFeed", out var mfeed))  tool.MaxFeed = mfeed;

            if (TryDouble(json, "taperAngleDeg", out var tadeg) || TryDouble(json, "taperAngle", out tadeg))
                tool.TaperAngleDeg = tadeg;

            var tipTypeStr = json.Value<string>("tipType");
            // An unrecognised tipType leaves TipType untouched rather than throwing.
            if (!string.IsNullOrWhiteSpace(tipTypeStr) &&
                Enum.TryParse<TaperedTipType>(tipTypeStr, ignoreCase: true, out var tipType))
                tool.TipType = tipType;

            if (TryDouble(json, "tipRadius", out var tipR))   tool.TipRadius = tipR;
            if (TryDouble(json, "tipDiameter", out var tipD)) tool.TipDiameter = tipD;

            // defensive clamps
            tool.Diameter   = Math.Max(0.01, tool.Diameter);
            // Clamps run after all reads, so defaults and parsed values pass the same limits; for
            // example, length 0.2 becomes 1.0 and 12 flutes become 8.
            tool.Length     = Math.Max(1.0,  tool.Length);
            tool.FluteCount = Math.Max(1, Math.Min(8, tool.FluteCount));
            // The already clamped Length is the upper bound: with length 30, a stickOut of 45
            // becomes 30 and 0.1 becomes 0.5.
            if (tool.StickOut.HasValue) tool.StickOut = Math.Max(0.5, Math.Min(tool.Length, tool.StickOut.Value));

            // Geometry is generated last so it sees the clamped values; a missing fillet is passed
            // as 0.0 and a missing chamfer angle as 90.0.
            switch (tool.ToolType)
            {
                case EndmillToolType.Ballnose:
                    Helpers.ToolGenerator.GenerateBallnose(tool);
                    break;
                case EndmillToolType.Bullnose:
                    Helpers.ToolGenerator.GenerateBullnose(tool, tool.Fillet ?? 0.0);
                    break;
                case EndmillToolType.Chamfer:
                    Helpers.ToolGenerator.GenerateChamfer(tool, tool.ChamferAngle ?? 90.0);
                    break;
                case EndmillToolType.Tapered:
                    Helpers.ToolGenerator.GenerateTapered(tool);
                    break;
                // Flat and any other tool type use the flat generator.
                default:
                    Helpers.ToolGenerator.GenerateFlat(tool);
                    break;
            }

            return tool;
        }

        private static T ParseEnum<T>(string? s, T fallback) where T : struct
            => (!string.IsNullOrEmpty(s) && Enum.TryParse<T>(s, true, out var v)) ? v : fallback;

        /// <summary>
        /// Returns false with val = 0 when the key is missing or holds anything but a number or a
        /// string, JSON null included. Strings are parsed with the invariant culture, so '1.5'
        /// works and '1,5' does not.
        /// </summary>
        private static bool TryDouble(JObject j, string key, out double val)
        {
            val = 0;
            var tok = j[key];
            if (tok is null) return false;
            switch (tok.Type)
            {
                case JTokenType.Float:
                case JTokenType.Integer:
                    val = tok.Value<double>();
                    return true;
                case JTokenType.String:
                {
                    var s = tok.Value<string>()!;
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
                }
                default:
                    return false;
            }
        }
    }
}
