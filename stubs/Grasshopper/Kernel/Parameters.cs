// Stand-in for the Grasshopper host: the built-in parameter types that components register.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Parameters
{
    public abstract class Param_Builtin<T> : GH_PersistentParam<T> where T : class, IGH_Goo
    {
        protected Param_Builtin(string name) : base(name, name, name, "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid(0, 0, 0, new byte[8]);
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    public class Param_Number : Param_Builtin<GH_Number> { public Param_Number() : base("Number") { } }
    public class Param_Integer : Param_Builtin<GH_Integer> { public Param_Integer() : base("Integer") { } }
    public class Param_Boolean : Param_Builtin<GH_Boolean> { public Param_Boolean() : base("Boolean") { } }
    public class Param_String : Param_Builtin<GH_String> { public Param_String() : base("Text") { } }
    public class Param_Point : Param_Builtin<GH_Point> { public Param_Point() : base("Point") { } }
    public class Param_Curve : Param_Builtin<GH_Curve> { public Param_Curve() : base("Curve") { } }
    public class Param_Brep : Param_Builtin<GH_Brep> { public Param_Brep() : base("Brep") { } }
    public class Param_Vector : Param_Builtin<GH_Vector> { public Param_Vector() : base("Vector") { } }
    public class Param_Plane : Param_Builtin<GH_Plane> { public Param_Plane() : base("Plane") { } }
    public class Param_Line : Param_Builtin<GH_Line> { public Param_Line() : base("Line") { } }
    public class Param_Rectangle : Param_Builtin<GH_Rectangle> { public Param_Rectangle() : base("Rectangle") { } }
    public class Param_Mesh : Param_Builtin<GH_Mesh> { public Param_Mesh() : base("Mesh") { } }
    public class Param_Surface : Param_Builtin<GH_Surface> { public Param_Surface() : base("Surface") { } }
    public class Param_Colour : Param_Builtin<GH_Colour> { public Param_Colour() : base("Colour") { } }
    public class Param_Geometry : Param_Builtin<GH_GeometryGoo>
    {
        public Param_Geometry() : base("Geometry") { }
        protected override GH_GeometryGoo ConvertInput(IGH_Goo goo) => goo == null ? null : new GH_GeometryGoo(goo.ScriptVariable() as GeometryBase);
    }

    /// <summary>Takes any goo as it comes and wraps plain values in their usual goo.</summary>
    public class Param_GenericObject : Param_Builtin<IGH_Goo>
    {
        public Param_GenericObject() : base("Generic Data") { }
        protected override IGH_Goo InstantiateT() => new GH_ObjectWrapper();
        protected override IGH_Goo ConvertInput(IGH_Goo goo) => goo;
        protected override IGH_Goo ConvertOutput(object value) => GH_Convert.ToGoo(value);
    }
}
