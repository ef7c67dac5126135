// Stand-in for the Grasshopper host: kernel enumerations.
namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_GetterResult { success, cancel, accept }
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_ParamKind { input, output, floating }

    [System.Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32,
        senary = 64, septenary = 128, octonary = 256, obscure = 65536
    }
}
