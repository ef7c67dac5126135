/*
 * Holds the settings for a laser and knife cutting machine, copies them, caps XY feeds, and
 * converts them to and from JSON objects. ToJson writes every setting under a camel-case key,
 * leaving out notes when blank and the two optional speed limits when unset. FromJson reads the
 * same keys back, falling back to the class defaults for any key that is absent or unreadable, and
 * raising most numbers to a floor. Numeric and boolean keys go through TryDouble and TryBool,
 * which accept both native JSON values and text, so quoted numbers and flags still load.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TordeTro.Machines
{
    /// <summary>Machine setup for laser, drag knife, and tangential knife workflows.</summary>
    public class FabricationMachineProfile
    {
        public string Name { get; set; } = "Generic Fabrication Machine";
        public string Controller { get; set; } = "Generic";
        public string Notes { get; set; } = string.Empty;
        public double WorkAreaX { get; set; } = 600.0;
        public double WorkAreaY { get; set; } = 600.0;
        public double WorkAreaZ { get; set; } = 100.0;
        /// <summary>
        /// Null means no XY feed limit; ClampFeedXY also treats zero or a negative value as no
        /// limit.
        /// </summary>
        public double? MaxFeedXY { get; set; }
        /// <summary>
        /// Null means unset; ToJson then omits the key, and FromJson leaves it null when the key is
        /// absent.
        /// </summary>
        public double? MaxRapidXY { get; set; }
        public double SafeHeight { get; set; } = 15.0;
        public bool SupportsLaserGCode { get; set; } = true;
        public bool SupportsLaserDxf { get; set; } = true;
        public double LaserFeedRate { get; set; } = 1200.0;
        public double LaserPower { get; set; } = 1000.0;
        public double KerfA { get; set; } = 0.15;
        public double KerfB { get; set; } = 0.01;
        public double DragKnifeFeedRate { get; set; } = 500.0;
        public double KnifeOffset { get; set; } = 0.25;
        public double KnifeCutDepth { get; set; } = 0.0;
        public bool KnifeLiftBetweenPaths { get; set; } = true;
        public bool SupportsTangentialKnife { get; set; } = false;
        public string TangentialAxisLetter { get; set; } = "C";
        public double TangentialAngleOffsetDegrees { get; set; } = 0.0;
        public bool TangentialLiftAtSharpTurns { get; set; } = true;
        public double TangentialSharpTurnAngleDegrees { get; set; } = 45.0;
        public bool SupportsOscillation { get; set; } = false;
        public string OscillationOnCommand { get; set; } = string.Empty;
        public string OscillationOffCommand { get; set; } = string.Empty;

        /// <summary>
        /// Builds a new profile with every property copied, so edits to the copy do not reach the
        /// original; string properties share the same immutable instances.
        /// </summary>
        public FabricationMachineProfile Duplicate()
        {
            return new FabricationMachineProfile
            {
                Name = Name, Controller = Controller, Notes = Notes,
                WorkAreaX = WorkAreaX, WorkAreaY = WorkAreaY, WorkAreaZ = WorkAreaZ,
                MaxFeedXY = MaxFeedXY, MaxRapidXY = MaxRapidXY, SafeHeight = SafeHeight,
                SupportsLaserGCode = SupportsLaserGCode, SupportsLaserDxf = SupportsLaserDxf,
                LaserFeedRate = LaserFeedRate, LaserPower = LaserPower, KerfA = KerfA, KerfB = KerfB,
                DragKnifeFeedRate = DragKnifeFeedRate, KnifeOffset = KnifeOffset,
                KnifeCutDepth = KnifeCutDepth, KnifeLiftBetweenPaths = KnifeLiftBetweenPaths,
                SupportsTangentialKnife = SupportsTangentialKnife, TangentialAxisLetter = TangentialAxisLetter,
                TangentialAngleOffsetDegrees = TangentialAngleOffsetDegrees,
                TangentialLiftAtSharpTurns = TangentialLiftAtSharpTurns,
                TangentialSharpTurnAngleDegrees = TangentialSharpTurnAngleDegrees,
                SupportsOscillation = SupportsOscillation,
                OscillationOnCommand = OscillationOnCommand,
                OscillationOffCommand = OscillationOffCommand
            };
        }

        /// <summary>
        /// Caps a requested XY feed at MaxFeedXY when that limit is set and positive: with a limit
        /// of 800, a request of 1200 returns 800 and a request of 500 returns 500. With no usable
        /// limit the input is returned as given, and no lower bound is applied.
        /// </summary>
        public double ClampFeedXY(double feed)
        {
            return MaxFeedXY.HasValue && MaxFeedXY.Value > 0.0
                ? Math.Min(feed, MaxFeedXY.Value)
                : feed;
        }
    }

    public static class FabricationMachineProfileSerialization
    {
        /// <summary>
        /// Accepts a null profile, in which case every key is written with its fallback value and
        /// the name becomes "Fabrication Machine".
        /// </summary>
        public static JObject ToJson(FabricationMachineProfile p)
        {
            var obj = new JObject
            {
                ["name"] = p?.Name ?? "Fabrication Machine",
                ["controller"] = p?.Controller ?? "Generic",
                ["workAreaX"] = p?.WorkAreaX ?? 600.0,
                ["workAreaY"] = p?.WorkAreaY ?? 600.0,
                ["workAreaZ"] = p?.WorkAreaZ ?? 100.0,
                ["safeHeight"] = p?.SafeHeight ?? 15.0,
                ["supportsLaserGCode"] = p?.SupportsLaserGCode ?? true,
                ["supportsLaserDxf"] = p?.SupportsLaserDxf ?? true,
                ["laserFeedRate"] = p?.LaserFeedRate ?? 1200.0,
                ["laserPower"] = p?.LaserPower ?? 1000.0,
                ["kerfA"] = p?.KerfA ?? 0.15,
                ["kerfB"] = p?.KerfB ?? 0.01,
                ["dragKnifeFeedRate"] = p?.DragKnifeFeedRate ?? 500.0,
                ["knifeOffset"] = p?.KnifeOffset ?? 0.25,
                ["knifeCutDepth"] = p?.KnifeCutDepth ?? 0.0,
                ["knifeLiftBetweenPaths"] = p?.KnifeLiftBetweenPaths ?? true,
                ["supportsTangentialKnife"] = p?.SupportsTangentialKnife ?? false,
                ["tangentialAxisLetter"] = p?.TangentialAxisLetter ?? "C",
                ["tangentialAngleOffsetDegrees"] = p?.TangentialAngleOffsetDegrees ?? 0.0,
                ["tangentialLiftAtSharpTurns"] = p?.TangentialLiftAtSharpTurns ?? true,
                ["tangentialSharpTurnAngleDegrees"] = p?.TangentialSharpTurnAngleDegrees ?? 45.0,
                ["supportsOscillation"] = p?.SupportsOscillation ?? false,
                ["oscillationOnCommand"] = p?.OscillationOnCommand ?? string.Empty,
                ["oscillationOffCommand"] = p?.OscillationOffCommand ?? string.Empty
            };
            // Notes that are empty or whitespace-only are not written, so after a round trip
            // through FromJson they come back as an empty string.
            if (!string.IsNullOrWhiteSpace(p?.Notes))
                obj["notes"] = p.Notes;
            // The optional limits are written only when set, so FromJson can tell an unset limit
            // from a stored number by whether the key is present.
            if (p?.MaxFeedXY != null)
                obj["maxFeedXY"] = p.MaxFeedXY.Value;
            if (p?.MaxRapidXY != null)
                obj["maxRapidXY"] = p.MaxRapidXY.Value;
            return obj;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null object. Each setting takes the parsed value when
        /// its key holds a readable value and the fixed default otherwise. Work area sizes are
        /// raised to at least 1.0 and most other numbers to at least 0.0, so "workAreaX": -5 loads
        /// as 1.0 and "laserPower": -10 loads as 0.0. KnifeCutDepth and
        /// TangentialAngleOffsetDegrees are taken as read, negative values included. String keys
        /// fall back when missing or null.
        /// </summary>
        public static FabricationMachineProfile FromJson(JObject json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            var p = new FabricationMachineProfile
            {
                Name = json.Value<string>("name") ?? "Fabrication Machine",
                Controller = json.Value<string>("controller") ?? "Generic",
                Notes = json.Value<string>("notes") ?? string.Empty,
                WorkAreaX = TryDouble(json, "workAreaX", out var wax) ? Math.Max(1.0, wax) : 600.0,
                WorkAreaY = TryDouble(json, "workAreaY", out var way) ? Math.Max(1.0, way) : 600.0,
                WorkAreaZ = TryDouble(json, "workAreaZ", out var waz) ? Math.Max(1.0, waz) : 100.0,
                SafeHeight = TryDouble(json, "safeHeight", out var safeHeight) ? Math.Max(0.0, safeHeight) : 15.0,
                SupportsLaserGCode = TryBool(json, "supportsLaserGCode", out var laserGCode) ? laserGCode : true,
                SupportsLaserDxf = TryBool(json, "supportsLaserDxf", out var laserDxf) ? laserDxf : true,
                LaserFeedRate = TryDouble(json, "laserFeedRate", out var laserFeed) ? Math.Max(0.0, laserFeed) : 1200.0,
                LaserPower = TryDouble(json, "laserPower", out var laserPower) ? Math.Max(0.0, laserPower) : 1000.0,
                KerfA = TryDouble(json, "kerfA", out var kerfA) ? Math.Max(0.0, kerfA) : 0.15,
                KerfB = TryDouble(json, "kerfB", out var kerfB) ? Math.Max(0.0, kerfB) : 0.01,
                DragKnifeFeedRate = TryDouble(json, "dragKnifeFeedRate", out var dragFeed) ? Math.Max(0.0, dragFeed) : 500.0,
                KnifeOffset = TryDouble(json, "knifeOffset", out var knifeOffset) ? Math.Max(0.0, knifeOffset) : 0.25,
                KnifeCutDepth = TryDouble(json, "knifeCutDepth", out var knifeCutDepth) ? knifeCutDepth : 0.0,
                KnifeLiftBetweenPaths = TryBool(json, "knifeLiftBetweenPaths", out var knifeLift) ? knifeLift : true,
                SupportsTangentialKnife = TryBool(json, "supportsTangentialKnife", out var supportsTangential) ? supportsTangential : false,
                TangentialAxisLetter = json.Value<string>("tangentialAxisLetter") ?? "C",
                TangentialAngleOffsetDegrees = TryDouble(json, "tangentialAngleOffsetDegrees", out var tangentialOffset) ? tangentialOffset : 0.0,
                TangentialLiftAtSharpTurns = TryBool(json, "tangentialLiftAtSharpTurns", out var tangentialLift) ? tangentialLift : true,
                TangentialSharpTurnAngleDegrees = TryDouble(json, "tangentialSharpTurnAngleDegrees", out var sharpTurn) ? Math.Max(0.0, sharpTurn) : 45.0,
                SupportsOscillation = TryBool(json, "supportsOscillation", out var supportsOsc) ? supportsOsc : false,
                OscillationOnCommand = json.Value<string>("oscillationOnCommand") ?? string.Empty,
                OscillationOffCommand = json.Value<string>("oscillationOffCommand") ?? string.Empty
            };
            // A stored negative limit loads as 0.0, which ClampFeedXY then treats the same as no
            // limit.
            if (TryDouble(json, "maxFeedXY", out var maxFeedXY))
                p.MaxFeedXY = Math.Max(0.0, maxFeedXY);
            if (TryDouble(json, "maxRapidXY", out var maxRapidXY))
                p.MaxRapidXY = Math.Max(0.0, maxRapidXY);
            return p;
        }

        /// <summary>
        /// Returns true with the value for integer and float tokens, and for strings that parse as
        /// invariant-culture numbers such as "1.5" or "2e3". A comma decimal like "1,5" fails to
        /// parse. Absent keys, JSON null, booleans and other token types return false and leave val
        /// at 0.
        /// </summary>
        private static bool TryDouble(JObject j, string key, out double val)
        {
            val = 0;
            var token = j[key];
            if (token == null) return false;
            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) { val = token.Value<double>(); return true; }
            if (token.Type == JTokenType.String) return double.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
            return false;
        }
        /// <summary>
        /// Accepts JSON booleans, integers (any non-zero value counts as true, so 2 gives true),
        /// and strings that bool.TryParse reads, such as "true" or "False". Floats like 1.0, absent
        /// keys and other token types return false, so the caller keeps its default.
        /// </summary>
        private static bool TryBool(JObject j, string key, out bool val)
        {
            val = false;
            var token = j[key];
            if (token == null) return false;
            if (token.Type == JTokenType.Boolean) { val = token.Value<bool>(); return true; }
            if (token.Type == JTokenType.Integer) { val = token.Value<int>() != 0; return true; }
            if (token.Type == JTokenType.String) return bool.TryParse(token.Value<string>(), out val);
            return false;
        }
    }
}
