/*
 * Shared helpers the directionality components use to turn a geometry input into a Mesh or Brep
 * and to warn when that geometry is not closed.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using TordeTro.Analysis.Directionality.Services;
using TordeTro.Analysis.Directionality.Models;

namespace TordeTro.Components
{
    internal static class DirectionalityComponentSupport
    {
        public static GeometryBase ResolveGeometry(IGH_GeometricGoo geometryGoo)
        {
            if (geometryGoo == null)
            {
                return null;
            }

            // Mesh is tried before Brep, so goo that casts to both is treated as a mesh. Goo that
            // casts to neither gives null, which callers report as an error.
            if (geometryGoo.CastTo<Mesh>(out var mesh) && mesh != null)
            {
                return mesh;
            }

            if (geometryGoo.CastTo<Brep>(out var brep) && brep != null)
            {
                return brep;
            }

            return null;
        }

        public static void WarnIfOpenGeometry(GH_Component component, GeometryBase geometry, string message)
        {
            switch (geometry)
            {
                // Meshes are checked with IsClosed and Breps with IsSolid; any other type matches
                // no case and gives no warning.
                case Mesh mesh when !mesh.IsClosed:
                    component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
                    break;
                case Brep brep when !brep.IsSolid:
                    component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
                    break;
            }
        }
    }
}
