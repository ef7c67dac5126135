/*
 * Wraps a BaseGCodeSettings as Grasshopper goo so settings can pass between components. It counts
 * as valid only when a value is present, and Duplicate calls the wrapped settings' own Duplicate,
 * so it needs a non-null value.
 */
using Grasshopper.Kernel.Types;

namespace TordeTro
{
    public class GH_GCodeSettings : GH_Goo<BaseGCodeSettings>
    {
        public GH_GCodeSettings() : this(null) { }

        public GH_GCodeSettings(BaseGCodeSettings settings)
        {
            Value = settings;
        }

        public override IGH_Goo Duplicate()
        {
            return new GH_GCodeSettings(Value.Duplicate());
        }

        public override string ToString()
        {
            return Value?.ToString() ?? "No GCode Settings";
        }

        public override string TypeDescription => "GCode Settings";
        public override string TypeName => "GCodeSettings";
        public override bool IsValid => Value != null;
    }
}
