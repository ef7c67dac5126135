/*
 * Wraps PostProfile as Grasshopper data, with a text form built from its name, controller and
 * normalized extension. It also registers a persistent parameter for it under the TordeTro "01
 * Stream" group.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using TordeTro.Helpers;
using TordeTro.Posts;

namespace TordeTro.Parameters
{
    public class GH_PostProfile : GH_Goo<PostProfile>
    {
        /// <summary>
        /// Starts with a default PostProfile, so a new wrapper is valid.
        /// </summary>
        public GH_PostProfile() : this(new PostProfile()) { }
        public GH_PostProfile(PostProfile value) { Value = value; }
        /// <summary>
        /// Duplicates through PostProfile.Duplicate; a null value stays null.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_PostProfile(Value?.Duplicate());
        public override bool IsValid => Value != null;
        public override string TypeName => "Post Profile";
        public override string TypeDescription => "G-code post processor profile definition";
        public override string ToString()
        {
            if (Value == null) return "Null Post Profile";
            return $"{Value.Name} | {Value.Controller} | {Value.NormalizedExtension()}";
        }
    }

    public class Param_PostProfile : GH_PersistentParam<GH_PostProfile>
    {
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public Param_PostProfile() : base("Post Profile", "Post", "Post profile (comment style, command mapping, line numbering, header/footer)", "TordeTro", "01 Stream") { }
        public override Guid ComponentGuid => new Guid("31B8417E-031C-4385-A245-E1DA69CCB8E1");
        /// <summary>
        /// Both prompts return success with one default post profile and do not prompt the user.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref GH_PostProfile value) { value = new GH_PostProfile(new PostProfile()); return GH_GetterResult.success; }
        protected override GH_GetterResult Prompt_Plural(ref List<GH_PostProfile> values) { values = new List<GH_PostProfile> { new GH_PostProfile(new PostProfile()) }; return GH_GetterResult.success; }
        protected override System.Drawing.Bitmap Icon => IconLoader.Load("PostParamIcon.png");
    }
}
