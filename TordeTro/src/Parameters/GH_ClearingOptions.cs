/*
 * Wraps ClearingOptions as a single Grasshopper goo, and a null value counts as invalid.
 */
using Grasshopper.Kernel.Types;

namespace TordeTro.Parameters
{
    public class GH_ClearingOptions : GH_Goo<ClearingOptions>
    {
        public GH_ClearingOptions() : this(null) { }
        public GH_ClearingOptions(ClearingOptions v) { Value = v; }

        /// <summary>
        /// The copy goes through the options' memberwise clone, so edits to the copy leave this
        /// goo's value alone.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_ClearingOptions(Value?.Duplicate());
        /// <summary>
        /// Example: Trochoidal mode, StepDown 1 and StepOver 0.4 print as "Trochoidal SD=1 SO=0.4".
        /// </summary>
        public override string ToString() => Value == null ? "No Clearing Options" : $"{Value.Mode} SD={Value.StepDown:0.###} SO={Value.StepOver:0.###}";
        public override bool IsValid => Value != null;
        public override string TypeName => "ClearingOptions";
        public override string TypeDescription => "Clearing strategy options";
    }
}
