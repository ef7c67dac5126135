/*
 * Wraps FabricationMachineProfile so Grasshopper can pass it between components, and registers a
 * persistent parameter for it under the TordeTro Tools group.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;
using TordeTro.Machines;

namespace TordeTro.Parameters
{
    public class GH_FabricationMachineProfile : GH_Goo<FabricationMachineProfile>
    {
        /// <summary>
        /// A new wrapper starts with a default profile rather than null, so it reports itself
        /// valid.
        /// </summary>
        public GH_FabricationMachineProfile() : this(new FabricationMachineProfile()) { }
        public GH_FabricationMachineProfile(FabricationMachineProfile value) { Value = value; }
        /// <summary>
        /// Copies the wrapped profile through its own Duplicate, so downstream edits do not change
        /// upstream data; a null value stays null.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_FabricationMachineProfile(Value?.Duplicate());
        public override bool IsValid => Value != null;
        public override string TypeName => "Fabrication Machine Setup";
        public override string TypeDescription => "Laser, drag knife, and tangential knife machine setup";
        public override string ToString()
        {
            if (Value == null) return "Null Fabrication Machine Setup";
            // Dimensions use the "0" format and are rounded to whole numbers, so a 600.4 by 400 by
            // 100 area shows as "600x400x100 mm".
            return $"{Value.Name} | {Value.Controller} | {Value.WorkAreaX:0}x{Value.WorkAreaY:0}x{Value.WorkAreaZ:0} mm";
        }
    }

    public class Param_FabricationMachineProfile : GH_PersistentParam<GH_FabricationMachineProfile>
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public Param_FabricationMachineProfile() : base("Fabrication Machine Setup", "FabMachine", "Machine setup for laser, drag knife, and tangential knife workflows", "TordeTro", "Tools") { }
        public override Guid ComponentGuid => new Guid("8B3B4F0B-3753-4B6E-B932-7C0F8405E2CB");
        /// <summary>
        /// Neither prompt asks the user anything; each returns success with a single default
        /// profile.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_FabricationMachineProfile value) { value = new GH_FabricationMachineProfile(new FabricationMachineProfile()); return GH_GetterResult.success; }
        protected override GH_GetterResult Prompt_Plural(ref List<GH_FabricationMachineProfile> values) { values = new List<GH_FabricationMachineProfile> { new GH_FabricationMachineProfile(new FabricationMachineProfile()) }; return GH_GetterResult.success; }
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("FabMachineParamIcon.png");
    }
}
