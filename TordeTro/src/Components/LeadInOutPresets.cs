/*
 * Builds a LeadInOutOptions preset from an endmill's diameter and a material name. Settings come
 * first from a materials.json entry whose name matches the material; when no config loads or no
 * entry matches, keyword rules on the lowercased name pick fixed multiples of the diameter. The
 * Lead Out toggle is applied last in either case.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino.Geometry;
using TordeTro;
using TordeTro.Parameters;
using TordeTro.Tools;
using Newtonsoft.Json;

namespace TordeTro.Components
{
    public class LeadInOutPresets : GH_Component
    {
        public LeadInOutPresets()
            : base("Lead Presets", "LeadPresets", "Recommend lead-in/out strategies based on tool and material", "TordeTro", "Milling") { }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            p.AddParameter(new Param_EndmillTool(), "Tool", "Tool", "Endmill tool", GH_ParamAccess.item);
            p.AddTextParameter("Material", "Mat", "Material name (from materials.json)", GH_ParamAccess.item, "Aluminum");
            p.AddBooleanParameter("Lead Out", "Out", "Also include lead-out", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            p.AddParameter(new Param_LeadOptions(), "Lead Options", "Lead", "Lead-in/out options", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var toolGH = default(GH_EndmillTool);
            var material = "";
            bool lo = true;
            // Tool and Material are required; a missing one ends the solve with no output.
            if (!DA.GetData(0, ref toolGH)) return;
            if (!DA.GetData(1, ref material)) return;
            DA.GetData(2, ref lo);

            var tool = toolGH?.Value ?? new EndmillTool { Diameter = 3.0 };
            // All sizes scale with d; a missing tool or a diameter of zero or less uses 3.
            // Example: d = 6 with the JSON arc defaults gives radius 0.5 * 6 = 3 and a 90 degree
            // sweep.
            double d = tool.Diameter > 0 ? tool.Diameter : 3.0;

            var res = new TordeTro.Parameters.LeadInOutOptions();
            var cfg = LoadMaterialsConfig();
            // Names match case-insensitively and in full, and the first matching entry wins; a
            // null config or materials list gives no match.
            var mat = cfg?.materials?.FirstOrDefault(m => m.name.Equals(material ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            bool usedJson = false;
            if (mat != null)
            {
                // Unknown or empty type strings fall back to an arc entry and a ramp exit.
                var entry = ParseEntryType(mat.leadEntryType, TordeTro.Parameters.EntryStrategyType.ArcLeadIn);
                var exit = ParseExitType(mat.leadExitType, TordeTro.Parameters.ExitStrategyType.LinearRampOut);
                res.EntryType = entry; res.ExitType = exit;

                // Only the fields of the chosen strategy are set; Plunge, HelicalRamp and a None
                // exit keep the defaults of a new LeadInOutOptions.
                if (entry == TordeTro.Parameters.EntryStrategyType.ArcLeadIn)
                {
                    res.EntryArcRadius = (mat.leadEntryArcRadiusFactor ?? 0.5) * d;
                    res.EntryArcSweepDeg = mat.leadEntrySweepDeg ?? 90.0;
                }
                else if (entry == TordeTro.Parameters.EntryStrategyType.LinearRamp)
                {
                    // Entry ramps are at least 3 long and 0.1 deep. Example: d = 6 with default
                    // factors gives length max(3, 18) = 18 and depth 1.8; d = 0.5 gives length 3
                    // and depth 0.15.
                    res.EntryLength = Math.Max(3.0, (mat.leadEntryLengthFactor ?? 3.0) * d);
                    res.EntryRampDepth = Math.Max(0.1, (mat.leadEntryRampDepthFactor ?? 0.3) * d);
                }

                if (exit == TordeTro.Parameters.ExitStrategyType.ArcLeadOut)
                {
                    res.ExitArcRadius = (mat.leadExitArcRadiusFactor ?? 0.5) * d;
                    res.ExitArcSweepDeg = mat.leadExitSweepDeg ?? 90.0;
                }
                else if (exit == TordeTro.Parameters.ExitStrategyType.LinearRampOut)
                {
                    // Exit ramps are at least 2 long and 0.1 high; d = 1 with default factors
                    // gives length 2 and height 0.3.
                    res.ExitLength = Math.Max(2.0, (mat.leadExitLengthFactor ?? 1.5) * d);
                    res.ExitRampHeight = Math.Max(0.1, (mat.leadExitRampHeightFactor ?? 0.3) * d);
                }
                usedJson = true;
            }

            // Keyword checks run in order, so "aluminum plate" takes the aluminum rule even though
            // it contains "pla", and any name containing "steel" takes the steel rule.
            if (!usedJson)
            {
            var m = (material ?? "").ToLowerInvariant();
            if (m.Contains("steel"))
            {
                res.EntryType = TordeTro.Parameters.EntryStrategyType.LinearRamp;
                // Example: d = 6 gives entry length max(3, 30) = 30 and ramp depth 3.
                res.EntryLength = Math.Max(3.0, 5.0 * d);
                res.EntryRampDepth = 0.5 * d;
                res.ExitType = TordeTro.Parameters.ExitStrategyType.LinearRampOut;
                res.ExitLength = 2.0 * d;
                res.ExitRampHeight = 0.5 * d;
            }
            else if (m.Contains("alum") || m.Contains("aluminum"))
            {
                // With the default material "Aluminum" and d = 6: entry length 18, depth 2.4, exit
                // length 9, exit height 1.8.
                res.EntryType = TordeTro.Parameters.EntryStrategyType.LinearRamp;
                res.EntryLength = Math.Max(3.0, 3.0 * d);
                res.EntryRampDepth = 0.4 * d;
                res.ExitType = TordeTro.Parameters.ExitStrategyType.LinearRampOut;
                res.ExitLength = 1.5 * d;
                res.ExitRampHeight = 0.3 * d;
            }
            else if (m.Contains("wood") || m.Contains("mdf") || m.Contains("ply"))
            {
                // Wood-like names use arcs in and out at 0.75 * d with a quarter-turn sweep.
                res.EntryType = TordeTro.Parameters.EntryStrategyType.ArcLeadIn;
                res.EntryArcRadius = 0.75 * d;
                res.EntryArcSweepDeg = 90.0;
                res.ExitType = TordeTro.Parameters.ExitStrategyType.ArcLeadOut;
                res.ExitArcRadius = 0.75 * d;
                res.ExitArcSweepDeg = 90.0;
            }
            else if (m.Contains("plastic") || m.Contains("acryl") || m.Contains("abs") || m.Contains("pla"))
            {
                // Plastic-like names use smaller, shallower arcs: 0.5 * d radius and 60 degree
                // sweeps.
                res.EntryType = TordeTro.Parameters.EntryStrategyType.ArcLeadIn;
                res.EntryArcRadius = 0.5 * d;
                res.EntryArcSweepDeg = 60.0;
                res.ExitType = TordeTro.Parameters.ExitStrategyType.ArcLeadOut;
                res.ExitArcRadius = 0.5 * d;
                res.ExitArcSweepDeg = 60.0;
            }
            else
            {
                // Default
                res.EntryType = TordeTro.Parameters.EntryStrategyType.ArcLeadIn;
                // Unmatched names get an arc entry at half the diameter and a linear ramp exit.
                res.EntryArcRadius = 0.5 * d;
                res.EntryArcSweepDeg = 90.0;
                res.ExitType = TordeTro.Parameters.ExitStrategyType.LinearRampOut;
                res.ExitLength = 1.5 * d;
                res.ExitRampHeight = 0.3 * d;
            }
            }

            // The toggle is applied after either path, so exit fields stay filled even when
            // lead-out is off.
            res.EnableLeadOut = lo;
            DA.SetData(0, new GH_LeadOptions(res));
        }

        /// <summary>
        /// Accepts only the words plunge, ramp, arc and helix after trimming and lowercasing;
        /// anything else, or an empty string, returns fb.
        /// </summary>
        private static TordeTro.Parameters.EntryStrategyType ParseEntryType(string s, TordeTro.Parameters.EntryStrategyType fb)
        {
            if (string.IsNullOrWhiteSpace(s)) return fb;
            s = s.Trim().ToLowerInvariant();
            return s switch
            {
                "plunge" => TordeTro.Parameters.EntryStrategyType.Plunge,
                "ramp" => TordeTro.Parameters.EntryStrategyType.LinearRamp,
                "arc" => TordeTro.Parameters.EntryStrategyType.ArcLeadIn,
                "helix" => TordeTro.Parameters.EntryStrategyType.HelicalRamp,
                _ => fb
            };
        }

        /// <summary>
        /// Accepts only none, ramp and arc after trimming and lowercasing; anything else, or an
        /// empty string, returns fb.
        /// </summary>
        private static TordeTro.Parameters.ExitStrategyType ParseExitType(string s, TordeTro.Parameters.ExitStrategyType fb)
        {
            if (string.IsNullOrWhiteSpace(s)) return fb;
            s = s.Trim().ToLowerInvariant();
            return s switch
            {
                "none" => TordeTro.Parameters.ExitStrategyType.None,
                "ramp" => TordeTro.Parameters.ExitStrategyType.LinearRampOut,
                "arc" => TordeTro.Parameters.ExitStrategyType.ArcLeadOut,
                _ => fb
            };
        }

        /// <summary>
        /// Prefers a materials.json placed next to the plugin assembly, then the embedded resource
        /// TordeTro.materials.json. Any read or parse exception, or neither source existing,
        /// returns null, which sends the caller to the keyword rules. The file is read again on
        /// every solve.
        /// </summary>
        private static MaterialsConfig LoadMaterialsConfig()
        {
            try
            {
                var asmPath = Assembly.GetExecutingAssembly().Location;
                var dir = Path.GetDirectoryName(asmPath) ?? string.Empty;
                var extPath = Path.Combine(dir, "materials.json");
                if (File.Exists(extPath))
                {
                    var text = File.ReadAllText(extPath);
                    return JsonConvert.DeserializeObject<MaterialsConfig>(text);
                }
                var asm = Assembly.GetExecutingAssembly();
                using var stream = asm.GetManifestResourceStream("TordeTro.materials.json");
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    var text = reader.ReadToEnd();
                    return JsonConvert.DeserializeObject<MaterialsConfig>(text);
                }
            }
            catch { }
            return null;
        }

        public override Guid ComponentGuid => new Guid("8E5E27A9-7093-4D8B-8C4E-30E59A7E6F7F");
        protected override System.Drawing.Bitmap Icon => null;
    }
}
