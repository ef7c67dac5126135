// Part of the stand-in for Grasshopper written for this project's callers: the rectangle goo and parameter.
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_Rectangle : GH_Goo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) { m_value = value; }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Rectangle";
        public override IGH_Goo Duplicate() => new GH_Rectangle(m_value);
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (source is Rectangle3d r) { m_value = r; return true; }
            return false;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Rectangle : Param_Builtin<GH_Rectangle> { public Param_Rectangle() : base("Rectangle") { } }
}
