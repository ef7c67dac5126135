/*
 * Converts a MachineProfile to and from a Newtonsoft JObject. ToJson always writes the core
 * fields, using fallbacks when the profile is null, and writes the optional numeric fields only
 * when they hold a value. FromJson reads numeric and boolean keys through TryDouble, TryInt and
 * TryBool. These accept either native JSON tokens or invariant-culture strings and return false
 * instead of throwing, so a missing or malformed key keeps its fallback. After reading, FromJson
 * clamps the numbers, resolves the coolant mode and applies the profile's arc/helical and coolant
 * gating.
 */
using System;
using Newtonsoft.Json.Linq;
namespace TordeTro.Machines;

/// <summary>
/// JSON <-> MachineProfile serialisation.
/// Designed to be tolerant: missing keys fall back to MachineProfile's
/// defaults rather than throwing.
/// </summary>
public static class MachineProfileSerialization
{
    // ───── Serialisation ──────────────────────────────────────────────

    public static JObject ToJson(MachineProfile p)
    {
        // A null profile still yields a full object, with work areas of 0. Reading that object
        // back gives work areas of 1, because the 0 is present and is clamped rather than replaced
        // by the 600/600/100 fallback.
        var obj = new JObject
        {
            ["name"] = p?.Name ?? "Machine",
            ["controller"] = p?.Controller ?? "Generic",
            ["workAreaX"] = p?.WorkAreaX ?? 0,
            ["workAreaY"] = p?.WorkAreaY ?? 0,
            ["workAreaZ"] = p?.WorkAreaZ ?? 0,
            ["supportsArcs"] = p?.SupportsArcs ?? true,
            ["supportsHelicalMoves"] = p?.SupportsHelicalMoves ?? true,
            ["supportsMistCoolant"] = p?.SupportsMistCoolant ?? false,
            ["supportsFloodCoolant"] = p?.SupportsFloodCoolant ?? false,
            ["supportsAirBlast"] = p?.SupportsAirBlast ?? true,
            ["hasAutomaticToolChanger"] = p?.HasAutomaticToolChanger ?? false,
            ["defaultCoolant"] = (p?.DefaultCoolant ?? CoolantMode.Off).ToString(),
        };
        // Blank or whitespace notes are left out, and FromJson then restores an empty string.
        if (!string.IsNullOrWhiteSpace(p?.Notes)) obj["notes"] = p.Notes;
        // The type pattern matches only when the nullable has a value, so an unset limit writes no
        // key and reads back unset.
        if (p?.SpindleMinRPM is double smn) obj["spindleMinRPM"] = smn;
        if (p?.SpindleMaxRPM is double smx) obj["spindleMaxRPM"] = smx;
        if (p?.SpindlePowerKW is double spk) obj["spindlePowerKW"] = spk;
        if (p?.PreferredPowerBandMinRPM is double pmn) obj["preferredPowerBandMinRPM"] = pmn;
        if (p?.PreferredPowerBandMaxRPM is double pmx) obj["preferredPowerBandMaxRPM"] = pmx;
        if (p?.MaxFeedXY is double fxy) obj["maxFeedXY"] = fxy;
        if (p?.MaxFeedZ is double fz) obj["maxFeedZ"] = fz;
        if (p?.MaxRapidXY is double rxy) obj["maxRapidXY"] = rxy;
        if (p?.MaxRapidZ is double rz) obj["maxRapidZ"] = rz;
        // A slot count of 0 or less is left out, so on reading the profile keeps its own default.
        if (p?.ToolSlots is int slots && slots > 0) obj["toolSlots"] = slots;
        return obj;
    }

    public static MachineProfile FromJson(JObject json)
    {
        // Unlike ToJson, a null input throws rather than falling back.
        if (json is null) throw new ArgumentNullException(nameof(json));
        // Work areas clamp to at least 1, so a stored 0 or -5 reads as 1. A missing or unparsable
        // value becomes 600, 600 or 100.
        var p = new MachineProfile
        {
            Name = json.Value<string>("name") ?? "Machine",
            Controller = json.Value<string>("controller") ?? "Generic",
            Notes = json.Value<string>("notes") ?? "",
            WorkAreaX = TryDouble(json, "workAreaX", out var wax) ? Math.Max(1, wax) : 600,
            WorkAreaY = TryDouble(json, "workAreaY", out var way) ? Math.Max(1, way) : 600,
            WorkAreaZ = TryDouble(json, "workAreaZ", out var waz) ? Math.Max(1, waz) : 100,
            SupportsArcs = TryBool(json, "supportsArcs", out var sa) ? sa : true,
            SupportsHelicalMoves = TryBool(json, "supportsHelicalMoves", out var sha) ? sha : true,
            SupportsMistCoolant = TryBool(json, "supportsMistCoolant", out var smc) ? smc : false,
            SupportsFloodCoolant = TryBool(json, "supportsFloodCoolant", out var sfc) ? sfc : false,
            SupportsAirBlast = TryBool(json, "supportsAirBlast", out var sab) ? sab : true,
            HasAutomaticToolChanger = TryBool(json, "hasAutomaticToolChanger", out var atc) ? atc : false,
        };
        // Each limit is assigned only when its key parses, and negatives clamp to 0, so "-500"
        // becomes 0.
        if (TryDouble(json, "spindleMinRPM", out var smnV)) p.SpindleMinRPM = Math.Max(0, smnV);
        if (TryDouble(json, "spindleMaxRPM", out var smxV)) p.SpindleMaxRPM = Math.Max(0, smxV);
        if (TryDouble(json, "spindlePowerKW", out var spkV)) p.SpindlePowerKW = Math.Max(0, spkV);
        if (TryDouble(json, "preferredPowerBandMinRPM", out var pmnV)) p.PreferredPowerBandMinRPM = Math.Max(0, pmnV);
        if (TryDouble(json, "preferredPowerBandMaxRPM", out var pmxV)) p.PreferredPowerBandMaxRPM = Math.Max(0, pmxV);
        if (TryDouble(json, "maxFeedXY", out var fxyV)) p.MaxFeedXY = Math.Max(0, fxyV);
        if (TryDouble(json, "maxFeedZ", out var fzV)) p.MaxFeedZ = Math.Max(0, fzV);
        if (TryDouble(json, "maxRapidXY", out var rxyV)) p.MaxRapidXY = Math.Max(0, rxyV);
        if (TryDouble(json, "maxRapidZ", out var rzV)) p.MaxRapidZ = Math.Max(0, rzV);
        if (TryInt(json, "toolSlots", out var slotsV)) p.ToolSlots = Math.Max(0, slotsV);

        // Coolant enum (string) takes precedence over int.
        var cStr = json.Value<string>("defaultCoolant");
        // A name such as "flood" parses regardless of case. Otherwise an integer 1 or 2 maps to
        // Mist or Flood, and any other integer maps to Off. An unknown string like "foo" fails
        // both checks and leaves the profile default.
        if (!string.IsNullOrWhiteSpace(cStr) && Enum.TryParse<CoolantMode>(cStr, ignoreCase: true, out var cm))
            p.DefaultCoolant = cm;
        else if (TryInt(json, "defaultCoolant", out var cInt))
            p.DefaultCoolant = cInt switch { 1 => CoolantMode.Mist, 2 => CoolantMode.Flood, _ => CoolantMode.Off };

        // Cross-gating: arcs disabled means helical disabled too.
        if (!p.SupportsArcs) p.SupportsHelicalMoves = false;
        // Default coolant must be supported.
        p.DefaultCoolant = p.SanitizeCoolant(p.DefaultCoolant);
        return p;
    }

    private static bool TryDouble(JObject j, string key, out double val)
    {
        // Zeroed first so every false return hands back 0.
        val = 0;
        var t = j[key];
        if (t is null) return false;
        // Both 600 and 600.0 are accepted. Strings use the invariant culture, so "1.5" parses but
        // "1,5" fails.
        if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
        { val = t.Value<double>(); return true; }
        if (t.Type == JTokenType.String)
            return double.TryParse(t.Value<string>(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
        return false;
    }
    private static bool TryInt(JObject j, string key, out int val)
    {
        val = 0;
        var t = j[key];
        if (t is null) return false;
        // Float tokens are rejected, so 3.0 returns false and the caller keeps its fallback.
        if (t.Type == JTokenType.Integer) { val = t.Value<int>(); return true; }
        if (t.Type == JTokenType.String)
            return int.TryParse(t.Value<string>(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out val);
        return false;
    }
    private static bool TryBool(JObject j, string key, out bool val)
    {
        val = false;
        var t = j[key];
        if (t is null) return false;
        if (t.Type == JTokenType.Boolean) { val = t.Value<bool>(); return true; }
        // Any nonzero integer counts as true, so 2 gives true. Strings use bool.TryParse, which
        // accepts "true" or "False" but not "1" or "yes".
        if (t.Type == JTokenType.Integer) { val = t.Value<int>() != 0; return true; }
        if (t.Type == JTokenType.String) return bool.TryParse(t.Value<string>(), out val);
        return false;
    }
}
