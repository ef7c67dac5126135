// Stand-in for the Grasshopper host, written for this project's callers: the rectangle goo and parameter.
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_Rectangle : GH_GeometricGoo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) { m_value = value; }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Rectangle";
        public override IGH_Goo Duplicate() => new GH_Rectangle(m_value);
        public override BoundingBox Boundingbox => m_value.IsValid ? new BoundingBox(new[] { m_value.Corner(0), m_value.Corner(1), m_value.Corner(2), m_value.Corner(3) }) : BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var plane = m_value.Plane;
            plane.Transform(xform);
            return new GH_Rectangle(new Rectangle3d(plane, m_value.X, m_value.Y));
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Rectangle : Param_Builtin<GH_Rectangle> { public Param_Rectangle() : base("Rectangle") { } }
}
