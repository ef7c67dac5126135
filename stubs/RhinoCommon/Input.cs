// Part of the stand-in for RhinoCommon written for this project's callers: the Rhino.Input.Custom namespace (only imported).
namespace Rhino.Input.Custom
{
    /// <summary>Present so that the namespace exists; no member is used.</summary>
    public abstract class GetBaseClass
    {
    }
}
