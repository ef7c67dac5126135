/*
 * Describes a milling machine's envelope, spindle, feed limits and coolant options. Callers can
 * copy it, reduce a requested coolant mode to one the machine supports, and cap XY and Z feeds.
 * The nullable values mean "not specified", and the clamp methods pass feeds through unchanged
 * when their limit is null or not positive.
 */
using System;
using Newtonsoft.Json.Linq;

namespace TordeTro.Machines
{
    /// <summary>Shared capabilities used by toolpath and post-processing components.</summary>
    public class MachineProfile
    {
        public string Name { get; set; } = "Generic CNC";
        public string Controller { get; set; } = "Generic";
        public string Notes { get; set; } = string.Empty;

        public double WorkAreaX { get; set; } = 600.0;
        public double WorkAreaY { get; set; } = 600.0;
        public double WorkAreaZ { get; set; } = 100.0;

        public double? SpindleMinRPM { get; set; }
        public double? SpindleMaxRPM { get; set; }
        public double? SpindlePowerKW { get; set; }
        public double? PreferredPowerBandMinRPM { get; set; }
        public double? PreferredPowerBandMaxRPM { get; set; }

        public double? MaxFeedXY { get; set; }
        public double? MaxFeedZ { get; set; }
        public double? MaxRapidXY { get; set; }
        public double? MaxRapidZ { get; set; }

        public bool SupportsArcs { get; set; } = true;
        public bool SupportsHelicalMoves { get; set; } = true;
        public bool SupportsMistCoolant { get; set; } = false;
        public bool SupportsFloodCoolant { get; set; } = false;
        public bool SupportsAirBlast { get; set; } = true;
        public bool HasAutomaticToolChanger { get; set; } = false;
        public int? ToolSlots { get; set; }

        public CoolantMode DefaultCoolant { get; set; } = CoolantMode.Off;

        /// <summary>
        /// Copies every property into a new profile, so changes to the copy leave this instance
        /// untouched.
        /// </summary>
        public MachineProfile Duplicate()
        {
            return new MachineProfile
            {
                Name = Name,
                Controller = Controller,
                Notes = Notes,
                WorkAreaX = WorkAreaX,
                WorkAreaY = WorkAreaY,
                WorkAreaZ = WorkAreaZ,
                SpindleMinRPM = SpindleMinRPM,
                SpindleMaxRPM = SpindleMaxRPM,
                SpindlePowerKW = SpindlePowerKW,
                PreferredPowerBandMinRPM = PreferredPowerBandMinRPM,
                PreferredPowerBandMaxRPM = PreferredPowerBandMaxRPM,
                MaxFeedXY = MaxFeedXY,
                MaxFeedZ = MaxFeedZ,
                MaxRapidXY = MaxRapidXY,
                MaxRapidZ = MaxRapidZ,
                SupportsArcs = SupportsArcs,
                SupportsHelicalMoves = SupportsHelicalMoves,
                SupportsMistCoolant = SupportsMistCoolant,
                SupportsFloodCoolant = SupportsFloodCoolant,
                SupportsAirBlast = SupportsAirBlast,
                HasAutomaticToolChanger = HasAutomaticToolChanger,
                ToolSlots = ToolSlots,
                DefaultCoolant = DefaultCoolant
            };
        }

        /// <summary>
        /// Returns the requested mode only if it is Mist or Flood and the matching Supports flag is
        /// true; any other request comes back as Off. For example, Flood on a machine with
        /// SupportsFloodCoolant false yields Off, and SupportsAirBlast is not consulted.
        /// </summary>
        public CoolantMode SanitizeCoolant(CoolantMode requested)
        {
            return requested switch
            {
                CoolantMode.Mist => SupportsMistCoolant ? CoolantMode.Mist : CoolantMode.Off,
                CoolantMode.Flood => SupportsFloodCoolant ? CoolantMode.Flood : CoolantMode.Off,
                _ => CoolantMode.Off
            };
        }

        public double ClampFeedXY(double feed)
        {
            return MaxFeedXY.HasValue && MaxFeedXY.Value > 0.0
                ? Math.Min(feed, MaxFeedXY.Value)
                : feed;
        }

        /// <summary>
        /// Applies the same rule as ClampFeedXY to MaxFeedZ: with MaxFeedZ at 300, a plunge feed of
        /// 1000 becomes 300, while a null or zero MaxFeedZ leaves 1000 unchanged.
        /// </summary>
        public double ClampFeedZ(double feed)
        {
            return MaxFeedZ.HasValue && MaxFeedZ.Value > 0.0
                ? Math.Min(feed, MaxFeedZ.Value)
                : feed;
        }
    }
}
