// Part of the stand-in for Grasshopper written for this project's callers: the rectangle goo and its parameter.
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
        public override string ToString() => m_value.ToString();
        public override BoundingBox Boundingbox => IsValid
            ? new BoundingBox(new[] { m_value.Plane.PointAt(m_value.X.T0, m_value.Y.T0), m_value.Plane.PointAt(m_value.X.T1, m_value.Y.T0), m_value.Plane.PointAt(m_value.X.T1, m_value.Y.T1), m_value.Plane.PointAt(m_value.X.T0, m_value.Y.T1) })
            : BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var r = m_value; var p = r.Plane; p.Transform(xform); r.Plane = p; return new GH_Rectangle(r); }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Rectangle : Param_Builtin<Grasshopper.Kernel.Types.GH_Rectangle> { public Param_Rectangle() : base("Rectangle") { } }
}
