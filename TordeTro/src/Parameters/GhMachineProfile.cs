/*
 * Wraps MachineProfile as Grasshopper data and registers a persistent parameter for it under the
 * TordeTro Milling group.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;
using TordeTro.Machines;

namespace TordeTro.Parameters
{
    public class GH_MachineProfile : GH_Goo<MachineProfile>
    {
        /// <summary>
        /// The parameterless constructor wraps a default profile, so the wrapper is valid from the
        /// start.
        /// </summary>
        public GH_MachineProfile() : this(new MachineProfile()) { }
        public GH_MachineProfile(MachineProfile value) { Value = value; }
        /// <summary>
        /// The copy holds its own profile through MachineProfile.Duplicate; a null value stays
        /// null.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_MachineProfile(Value?.Duplicate());
        public override bool IsValid => Value != null;
        public override string TypeName => "Machine Profile";
        public override string TypeDescription => "CNC machine profile definition";
        public override string ToString()
        {
            if (Value == null) return "Null Machine Profile";
            return $"{Value.Name} | {Value.Controller} | {Value.WorkAreaX:0}x{Value.WorkAreaY:0}x{Value.WorkAreaZ:0} mm";
        }
    }

    public class Param_MachineProfile : GH_PersistentParam<GH_MachineProfile>
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public Param_MachineProfile() : base("Machine Profile", "Machine", "Machine profile (spindle, envelope, coolant, controller capabilities)", "TordeTro", "Milling") { }
        /// <summary>
        /// This GUID identifies the parameter type in saved Grasshopper definitions, so it has to
        /// stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8c0c8128-45e0-4d3c-920f-00a15470c7f6");
        /// <summary>
        /// Both prompts return success with one default profile and do not ask the user.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_MachineProfile value) { value = new GH_MachineProfile(new MachineProfile()); return GH_GetterResult.success; }
        protected override GH_GetterResult Prompt_Plural(ref List<GH_MachineProfile> values) { values = new List<GH_MachineProfile> { new GH_MachineProfile(new MachineProfile()) }; return GH_GetterResult.success; }
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("MachineParamIcon.png");
    }
}
