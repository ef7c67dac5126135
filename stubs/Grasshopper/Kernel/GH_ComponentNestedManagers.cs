// Part of the stand-in for Grasshopper written for this project's callers: the parameter managers
// reached as nested types of GH_Component (GH_Component.GH_InputParamManager), as the callers name them.
namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        public class GH_InputParamManager : Grasshopper.Kernel.GH_InputParamManager
        {
            public GH_InputParamManager(GH_Component owner) : base(owner) { }
        }

        public class GH_OutputParamManager : Grasshopper.Kernel.GH_OutputParamManager
        {
            public GH_OutputParamManager(GH_Component owner) : base(owner) { }
        }
    }
}
