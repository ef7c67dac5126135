/*
 * Converts PostProfile settings to and from Newtonsoft JObjects with camelCase keys. ToJson fills
 * null strings with fixed defaults, clamps the line-number and decimal settings, and drops
 * replacement rules that have a blank find. FromJson reads values through the tolerant TryBool,
 * TryInt and TryDouble helpers, falls back to the same defaults when a key is absent or
 * unreadable, and then repairs settings that depend on each other. Replacement rules may arrive as
 * objects or as strings of the form "find => replace", which ParseReplacementLine splits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TordeTro.Posts
{
    public static class PostProfileSerialization
    {
        /// <summary>
        /// A null profile is written as a new PostProfile. Every call emits the same key set, and
        /// notes is the only optional key.
        /// </summary>
        public static JObject ToJson(PostProfile p)
        {
            var x = p ?? new PostProfile();
            // Clamping keeps stored values in range: lineNumberStart -5 becomes 0, an increment of
            // 0 becomes 1, and decimalPlaces -2 becomes 0. The comment style is written as its
            // enum name, which FromJson reads first.
            var obj = new JObject
            {
                ["name"] = x.Name ?? "Post",
                ["controller"] = x.Controller ?? "Generic",
                ["fileExtension"] = x.NormalizedExtension(),
                ["addLineNumbers"] = x.AddLineNumbers,
                ["lineNumberStart"] = Math.Max(0, x.LineNumberStart),
                ["lineNumberIncrement"] = Math.Max(1, x.LineNumberIncrement),
                ["commentStyle"] = x.CommentStyle.ToString(),
                ["spindleOnCommand"] = x.SpindleOnCommand ?? "M3 S{S}",
                ["spindleOffCommand"] = x.SpindleOffCommand ?? "M5",
                ["coolantMistOnCommand"] = x.CoolantMistOnCommand ?? "M7",
                ["coolantFloodOnCommand"] = x.CoolantFloodOnCommand ?? "M8",
                ["coolantOffCommand"] = x.CoolantOffCommand ?? "M9",
                ["programEndCommand"] = x.ProgramEndCommand ?? "M30",
                ["header"] = x.Header ?? string.Empty,
                ["footer"] = x.Footer ?? string.Empty,
                ["forceUppercase"] = x.ForceUppercase,
                ["stripBlankLines"] = x.StripBlankLines,
                ["decimalPlaces"] = Math.Max(0, x.DecimalPlaces),
                ["trimTrailingZeros"] = x.TrimTrailingZeros,
                ["commandReplacements"] = new JArray(
                    (x.CommandReplacements ?? new List<PostCommandReplacement>())
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Find))
                    .Select(r => new JObject
                    {
                        ["find"] = r.Find ?? string.Empty,
                        ["replace"] = r.Replace ?? string.Empty,
                        ["matchWholeLine"] = r.MatchWholeLine
                    })),
                ["supportsArcs"] = x.SupportsArcs,
                ["supportsHelicalMoves"] = x.SupportsHelicalMoves,
                ["knifeRotaryAxisLetter"] = x.KnifeRotaryAxisLetter ?? "C",
                ["knifeAngleOffsetDegrees"] = x.KnifeAngleOffsetDegrees,
                ["knifeInvertRotationDirection"] = x.KnifeInvertRotationDirection,
                ["knifeUseUnsignedAngles"] = x.KnifeUseUnsignedAngles,
                ["knifeOscillationOnCommand"] = x.KnifeOscillationOnCommand ?? string.Empty,
                ["knifeOscillationOffCommand"] = x.KnifeOscillationOffCommand ?? string.Empty,
                ["knifeOscillationBeforePlunge"] = x.KnifeOscillationBeforePlunge
            };
            // Notes are written only when they hold visible text. FromJson turns an absent notes
            // key into an empty string.
            if (!string.IsNullOrWhiteSpace(x.Notes))
                obj["notes"] = x.Notes;
            return obj;
        }

        /// <summary>
        /// A null document throws. An absent key, or a value the Try helpers cannot read, falls
        /// back to the defaults set below.
        /// </summary>
        public static PostProfile FromJson(JObject json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));

            // Example: lineNumberStart given as the string "25" reads as 25, -3 clamps to 0, and a
            // missing key gives 10. A missing decimalPlaces gives 3.
            var p = new PostProfile
            {
                Name = json.Value<string>("name") ?? "Post",
                Controller = json.Value<string>("controller") ?? "Generic",
                FileExtension = NormalizeExt(json.Value<string>("fileExtension")),
                Notes = json.Value<string>("notes") ?? string.Empty,
                AddLineNumbers = TryBool(json, "addLineNumbers", out var ln) ? ln : false,
                LineNumberStart = TryInt(json, "lineNumberStart", out var ls) ? Math.Max(0, ls) : 10,
                LineNumberIncrement = TryInt(json, "lineNumberIncrement", out var li) ? Math.Max(1, li) : 10,
                SpindleOnCommand = json.Value<string>("spindleOnCommand") ?? "M3 S{S}",
                SpindleOffCommand = json.Value<string>("spindleOffCommand") ?? "M5",
                CoolantMistOnCommand = json.Value<string>("coolantMistOnCommand") ?? "M7",
                CoolantFloodOnCommand = json.Value<string>("coolantFloodOnCommand") ?? "M8",
                CoolantOffCommand = json.Value<string>("coolantOffCommand") ?? "M9",
                ProgramEndCommand = json.Value<string>("programEndCommand") ?? "M30",
                Header = json.Value<string>("header") ?? string.Empty,
                Footer = json.Value<string>("footer") ?? string.Empty,
                ForceUppercase = TryBool(json, "forceUppercase", out var up) ? up : false,
                StripBlankLines = TryBool(json, "stripBlankLines", out var sb) ? sb : false,
                DecimalPlaces = TryInt(json, "decimalPlaces", out var dp) ? Math.Max(0, dp) : 3,
                TrimTrailingZeros = TryBool(json, "trimTrailingZeros", out var tz) ? tz : true,
                CommandReplacements = ReadCommandReplacements(json),
                SupportsArcs = TryBool(json, "supportsArcs", out var sa) ? sa : true,
                SupportsHelicalMoves = TryBool(json, "supportsHelicalMoves", out var shel) ? shel : true,
                KnifeRotaryAxisLetter = json.Value<string>("knifeRotaryAxisLetter") ?? "C",
                KnifeAngleOffsetDegrees = TryDouble(json, "knifeAngleOffsetDegrees", out var kao) ? kao : 0.0,
                KnifeInvertRotationDirection = TryBool(json, "knifeInvertRotationDirection", out var kir) ? kir : false,
                KnifeUseUnsignedAngles = TryBool(json, "knifeUseUnsignedAngles", out var kua) ? kua : false,
                KnifeOscillationOnCommand = json.Value<string>("knifeOscillationOnCommand") ?? string.Empty,
                KnifeOscillationOffCommand = json.Value<string>("knifeOscillationOffCommand") ?? string.Empty,
                KnifeOscillationBeforePlunge = TryBool(json, "knifeOscillationBeforePlunge", out var kob) ? kob : false
            };

            // Names are tried first, ignoring case, so "parentheses" matches Parentheses. A
            // numeric string also passes Enum.TryParse and maps by the enum's own numbering. Only
            // a JSON integer uses the 1/2/other mapping below, and anything else keeps the
            // PostProfile default.
            var csRaw = json.Value<string>("commentStyle");
            if (!string.IsNullOrWhiteSpace(csRaw) &&
                Enum.TryParse(csRaw, ignoreCase: true, out PostCommentStyle cs))
            {
                p.CommentStyle = cs;
            }
            else if (TryInt(json, "commentStyle", out var csi))
            {
                // Backward compat: old int enum
                p.CommentStyle = csi switch { 1 => PostCommentStyle.Parentheses, 2 => PostCommentStyle.Remove, _ => PostCommentStyle.Semicolon };
            }

            // A profile without arcs never keeps helical moves switched on, even when the document
            // says true.
            if (!p.SupportsArcs)
                p.SupportsHelicalMoves = false;

            // An empty string gets past the ?? defaults above, so blank spindle and program-end
            // commands are reset here. Coolant and knife commands may stay empty.
            if (string.IsNullOrWhiteSpace(p.SpindleOnCommand)) p.SpindleOnCommand = "M3 S{S}";
            if (string.IsNullOrWhiteSpace(p.SpindleOffCommand)) p.SpindleOffCommand = "M5";
            if (string.IsNullOrWhiteSpace(p.ProgramEndCommand)) p.ProgramEndCommand = "M30";

            return p;
        }

        /// <summary>
        /// A missing or non-array commandReplacements value gives an empty list. Entries whose find
        /// is blank are skipped.
        /// </summary>
        private static List<PostCommandReplacement> ReadCommandReplacements(JObject json)
        {
            var list = new List<PostCommandReplacement>();
            if (!(json["commandReplacements"] is JArray arr))
                return list;

            foreach (var token in arr)
            {
                if (token is JObject rj)
                {
                    var find = rj.Value<string>("find") ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(find))
                        continue;
                    // Object rules default MatchWholeLine to true when the flag is absent or
                    // unreadable.
                    list.Add(new PostCommandReplacement
                    {
                        Find = find,
                        Replace = rj.Value<string>("replace") ?? string.Empty,
                        MatchWholeLine = TryBool(rj, "matchWholeLine", out var mw) ? mw : true
                    });
                    continue;
                }

                // Other token types, such as numbers or nested arrays, are ignored.
                if (token.Type == JTokenType.String)
                {
                    var line = token.Value<string>();
                    var r = ParseReplacementLine(line);
                    if (r != null)
                        list.Add(r);
                }
            }
            return list;
        }

        /// <summary>
        /// Splits at the first "=&gt;", or at the first "-&gt;" only when no "=&gt;" exists.
        /// Example: " G0 =&gt; G00 " gives find "G0" and replace "G00". An empty replacement is
        /// allowed, but a line with no arrow, or with nothing before it, returns null.
        /// </summary>
        public static PostCommandReplacement ParseReplacementLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            var trimmed = line.Trim();
            int idx = trimmed.IndexOf("=>", StringComparison.Ordinal);
            if (idx < 0) idx = trimmed.IndexOf("->", StringComparison.Ordinal);
            if (idx < 0) return null;
            var find = trimmed.Substring(0, idx).Trim();
            // Both arrows are two characters long, so idx + 2 is the first character after the
            // arrow.
            var rep = trimmed[(idx + 2)..].Trim();
            if (string.IsNullOrWhiteSpace(find)) return null;
            return new PostCommandReplacement { Find = find, Replace = rep, MatchWholeLine = true };
        }

        /// <summary>
        /// Blank input becomes ".gcode". Other input is trimmed and given a leading dot, so "nc"
        /// becomes ".nc" and ".tap" stays as it is.
        /// </summary>
        private static string NormalizeExt(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext)) return ".gcode";
            ext = ext.Trim();
            return ext.StartsWith(".", StringComparison.Ordinal) ? ext : "." + ext;
        }

        /// <summary>
        /// Booleans are read directly, integers count as true when non-zero, and strings go through
        /// bool.TryParse, which accepts "true" or "false" in any case. Floats return false, so the
        /// caller's default applies.
        /// </summary>
        private static bool TryBool(JObject j, string key, out bool val)
        {
            val = false;
            var t = j[key];
            if (t == null) return false;
            if (t.Type == JTokenType.Boolean) { val = t.Value<bool>(); return true; }
            if (t.Type == JTokenType.Integer) { val = t.Value<int>() != 0; return true; }
            if (t.Type == JTokenType.String)
                return bool.TryParse(t.Value<string>(), out val);
            return false;
        }

        /// <summary>
        /// Integers are read directly and strings parse with the invariant culture. JSON floats
        /// such as 2.5 return false, so the caller's default applies.
        /// </summary>
        private static bool TryInt(JObject j, string key, out int val)
        {
            val = 0;
            var t = j[key];
            if (t == null) return false;
            if (t.Type == JTokenType.Integer) { val = t.Value<int>(); return true; }
            if (t.Type == JTokenType.String)
                return int.TryParse(t.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
            return false;
        }

        /// <summary>
        /// Accepts JSON floats and integers, plus strings parsed with the invariant culture, so
        /// "12.5" reads the same whatever the machine's locale.
        /// </summary>
        private static bool TryDouble(JObject j, string key, out double val)
        {
            val = 0;
            var t = j[key];
            if (t == null) return false;
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) { val = t.Value<double>(); return true; }
            if (t.Type == JTokenType.String)
                return double.TryParse(t.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
            return false;
        }
    }
}
