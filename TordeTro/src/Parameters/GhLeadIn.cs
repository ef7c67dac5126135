/*
 * Holds lead-in and lead-out settings for entry and exit moves, wraps them as Grasshopper data,
 * and registers a persistent parameter for them under the TordeTro Parameters group.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;

namespace TordeTro.Parameters
{
    /// <summary>Configuration for lead-in and lead-out strategies.</summary>
    public class LeadInOutOptions
    {
        // Enable flags
        public bool EnableLeadIn { get; set; } = true;
        public bool EnableLeadOut { get; set; } = true;

        // Lead-in (entry)
        public EntryStrategyType EntryType { get; set; } = EntryStrategyType.ArcLeadIn;
        public double EntryLength { get; set; } = 3.0;
        public double EntryRampDepth { get; set; } = 0.5;
        public double EntryArcRadius { get; set; } = 1.0;   // radius for arc leads
        public double EntryArcSweepDeg { get; set; } = 90.0; // degrees
        public double HelixRadius { get; set; } = 1.0;
        public double HelixPitch { get; set; } = 1.0;
        public double HelixTurns { get; set; } = 1.0;

        // Lead-out (exit)
        public ExitStrategyType ExitType { get; set; } = ExitStrategyType.ArcLeadOut;
        public double ExitLength { get; set; } = 3.0;
        public double ExitRampHeight { get; set; } = 0.5;
        public double ExitArcRadius { get; set; } = 1.0;
        public double ExitArcSweepDeg { get; set; } = 90.0;

        public LeadInOutOptions Duplicate()
        {
            // A shallow member copy is a full copy here, because every property is a bool, an enum
            // or a double.
            return (LeadInOutOptions)MemberwiseClone();
        }
    }

    /// <summary>Grasshopper goo wrapper that carries LeadInOutOptions.</summary>
    public class GH_LeadOptions : GH_Goo<LeadInOutOptions>
    {
        /// <summary>
        /// Unlike the machine and post wrappers, a new wrapper holds null, so IsValid is false
        /// until a value is assigned.
        /// </summary>
        public GH_LeadOptions() : this((LeadInOutOptions)null) { }
        public GH_LeadOptions(LeadInOutOptions value) { Value = value; }
        /// <summary>
        /// Copies the options through Duplicate so changes to the copy stay separate; a null value
        /// stays null.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_LeadOptions(Value?.Duplicate());
        /// <summary>
        /// Radii use the "0.###" format, so radii of 1.23456 and 2 show as "R=1.235/2".
        /// </summary>
        public override string ToString() => Value == null ? "No Lead Options" : $"LeadInOut: In={Value.EntryType} Out={Value.ExitType} R={Value.EntryArcRadius:0.###}/{Value.ExitArcRadius:0.###}";
        public override bool IsValid => Value != null;
        public override string TypeName => "LeadInOutOptions";
        public override string TypeDescription => "Lead-in/out strategy options";
    }

    /// <summary>Persistent param to carry lead-in/out options into components.</summary>
    public class Param_LeadOptions : GH_PersistentParam<GH_LeadOptions>
    {
        public Param_LeadOptions() : base("Lead Options", "Lead", "Lead-in/out strategy options", "TordeTro", "Parameters") { }
        /// <summary>
        /// Both prompts return success with fresh default options and do not ask the user.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_LeadOptions value) { value = new GH_LeadOptions(new LeadInOutOptions()); return GH_GetterResult.success; }
        protected override GH_GetterResult Prompt_Plural(ref List<GH_LeadOptions> values) { values = new List<GH_LeadOptions> { new GH_LeadOptions(new LeadInOutOptions()) }; return GH_GetterResult.success; }
        public override Guid ComponentGuid => new Guid("E7C0B4E4-7DBF-419F-9B8C-3E5DF0A1A234");
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("LeadParamIcon.png");
    }
}
