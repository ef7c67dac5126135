// Stand-in for the Grasshopper host: data wrappers (goo) and the casts between goo and plain values.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string IsValidWhyNot => IsValid ? string.Empty : "No " + TypeName;
        public virtual string TypeName => typeof(T).Name;
        public virtual string TypeDescription => TypeName;
        public abstract IGH_Goo Duplicate();
        public override string ToString() => m_value?.ToString() ?? "Null";

        public virtual bool CastFrom(object source)
        {
            if (source is IGH_Goo goo && !(source is T)) source = goo.ScriptVariable();
            if (source is T t) { Value = t; return true; }
            return false;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            if (m_value is Q q) { target = q; return true; }
            target = default;
            return false;
        }

        public virtual object ScriptVariable() => m_value;
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) { m_value = value; }
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);
        public override bool CastFrom(object source) { m_value = source is IGH_Goo g ? g.ScriptVariable() : source; return true; }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) { m_value = value; }
        public override bool IsValid => !double.IsNaN(m_value);
        public override string TypeName => "Number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
        public override bool CastFrom(object source) => GH_Convert.ToDouble(source, out m_value);
        public override bool CastTo<Q>(out Q target) => GH_Convert.FromValue(m_value, out target);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) { m_value = value; }
        public override bool IsValid => true;
        public override string TypeName => "Integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
        public override bool CastFrom(object source)
        {
            if (!GH_Convert.ToDouble(source, out var d) || Math.Abs(d) > int.MaxValue) return false;
            m_value = (int)Math.Round(d);
            return true;
        }
        public override bool CastTo<Q>(out Q target) => GH_Convert.FromValue(m_value, out target);
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) { m_value = value; }
        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override string ToString() => m_value ? "True" : "False";
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (source is bool b) { m_value = b; return true; }
            if (source is string s && bool.TryParse(s.Trim(), out b)) { m_value = b; return true; }
            if (GH_Convert.ToDouble(source, out var d)) { m_value = d != 0; return true; }
            return false;
        }
        public override bool CastTo<Q>(out Q target) => GH_Convert.FromValue(m_value, out target);
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) { m_value = value; }
        public override string TypeName => "Text";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
        public override string ToString() => m_value ?? string.Empty;
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g is GH_Number || g is GH_Integer || g is GH_Boolean || g is GH_String ? g.ScriptVariable() : (object)g.ToString();
            if (source == null) return false;
            m_value = Convert.ToString(source, CultureInfo.InvariantCulture);
            return true;
        }
        public override bool CastTo<Q>(out Q target) => GH_Convert.FromValue(m_value, out target);
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        IGH_GeometricGoo DuplicateGeometry();
        IGH_GeometricGoo Transform(Transform xform);
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        public abstract BoundingBox Boundingbox { get; }
        public IGH_GeometricGoo DuplicateGeometry() => (IGH_GeometricGoo)Duplicate();
        public abstract IGH_GeometricGoo Transform(Transform xform);
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) { m_value = value; }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override IGH_Goo Duplicate() => new GH_Point(m_value);
        public override string ToString() => $"{{{m_value.X.ToString(CultureInfo.InvariantCulture)}, {m_value.Y.ToString(CultureInfo.InvariantCulture)}, {m_value.Z.ToString(CultureInfo.InvariantCulture)}}}";
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override IGH_GeometricGoo Transform(Transform xform) { var p = m_value; p.Transform(xform); return new GH_Point(p); }
    }

    public class GH_Rectangle : GH_GeometricGoo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) { m_value = value; }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Rectangle";
        public override IGH_Goo Duplicate() => new GH_Rectangle(m_value);
        public override BoundingBox Boundingbox => m_value.IsValid ? new BoundingBox(new[] { m_value.Corner(0), m_value.Corner(2) }) : BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var r = m_value; var p = r.Plane; p.Transform(xform); r.Plane = p; return new GH_Rectangle(r); }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) { m_value = value; }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Curve";
        public override IGH_Goo Duplicate() => new GH_Curve(m_value?.DuplicateCurve());
        public override string ToString() => m_value == null ? "Null Curve" : (m_value.IsClosed ? "Closed Curve" : "Curve") + $" (L = {m_value.GetLength().ToString("0.###", CultureInfo.InvariantCulture)})";
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            switch (source)
            {
                case Curve c: m_value = c; return true;
                case Line l: m_value = new LineCurve(l); return true;
                case Polyline pl: m_value = new PolylineCurve(pl); return true;
            }
            return false;
        }
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var c = m_value.DuplicateCurve(); c.Transform(xform); return new GH_Curve(c); }
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) { m_value = value; }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Brep";
        public override IGH_Goo Duplicate() => new GH_Brep(m_value?.DuplicateBrep());
        public override string ToString() => m_value == null ? "Null Brep" : (m_value.IsSolid ? "Closed Brep" : "Open Brep");
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var b = m_value.DuplicateBrep(); b.Transform(xform); return new GH_Brep(b); }
    }

    public class GH_Vector : GH_GeometricGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) { m_value = value; }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Vector";
        public override IGH_Goo Duplicate() => new GH_Vector(m_value);
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (source is Vector3d v) { m_value = v; return true; }
            if (source is Point3d p) { m_value = new Vector3d(p); return true; }
            return false;
        }
        public override BoundingBox Boundingbox => new BoundingBox(new Point3d(m_value), new Point3d(m_value));
        public override IGH_GeometricGoo Transform(Transform xform) { var v = m_value; v.Transform(xform); return new GH_Vector(v); }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) { m_value = value; }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Plane";
        public override IGH_Goo Duplicate() => new GH_Plane(m_value);
        public override BoundingBox Boundingbox => new BoundingBox(m_value.Origin, m_value.Origin);
        public override IGH_GeometricGoo Transform(Transform xform) { var p = m_value; p.Transform(xform); return new GH_Plane(p); }
    }

    public class GH_Line : GH_Goo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) { m_value = value; }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Line";
        public override IGH_Goo Duplicate() => new GH_Line(m_value);
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (source is Line l) { m_value = l; return true; }
            return false;
        }
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) { m_value = value; }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Mesh";
        public override IGH_Goo Duplicate() => new GH_Mesh(m_value?.DuplicateMesh());
        public override string ToString() => m_value == null ? "Null Mesh" : $"Mesh (V:{m_value.Vertices.Count} F:{m_value.Faces.Count})";
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (source is Mesh m) { m_value = m; return true; }
            return false;
        }
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var m = m_value.DuplicateMesh(); m.Transform(xform); return new GH_Mesh(m); }
    }

    public class GH_Surface : GH_GeometricGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Brep value) { m_value = value; }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Surface";
        public override IGH_Goo Duplicate() => new GH_Surface(m_value?.DuplicateBrep());
        /// <summary>As a Surface: the Brep's first face.</summary>
        public override bool CastTo<Q>(out Q target)
        {
            if (typeof(Q) == typeof(Surface) && m_value != null && m_value.Faces.Count > 0) { target = (Q)(object)m_value.Faces[0]; return true; }
            return base.CastTo(out target);
        }
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var b = m_value.DuplicateBrep(); b.Transform(xform); return new GH_Surface(b); }
    }

    /// <summary>Any geometry: casts to the geometry type a component asks for.</summary>
    public class GH_GeometryGoo : GH_GeometricGoo<GeometryBase>
    {
        public GH_GeometryGoo() { }
        public GH_GeometryGoo(GeometryBase value) { m_value = value; }
        public override string TypeName => "Geometry";
        public override IGH_Goo Duplicate() => new GH_GeometryGoo(m_value?.Duplicate());
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform) { var g = m_value.Duplicate(); g.Transform(xform); return new GH_GeometryGoo(g); }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) { m_value = value; }
        public override bool IsValid => true;
        public override string TypeName => "Colour";
        public override IGH_Goo Duplicate() => new GH_Colour(m_value);
        public override string ToString() => $"{m_value.R},{m_value.G},{m_value.B}";
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            if (source is Color c) { m_value = c; return true; }
            if (source is string s)
            {
                var parts = s.Split(',');
                if (parts.Length == 3 && parts.All(x => int.TryParse(x.Trim(), out _))) { m_value = Color.FromArgb(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2])); return true; }
                var named = Color.FromName(s.Trim());
                if (named.IsKnownColor) { m_value = named; return true; }
            }
            return false;
        }
    }

    /// <summary>The host's conversions between goo and plain values.</summary>
    public static class GH_Convert
    {
        public static bool ToDouble(object source, out double value)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            value = 0;
            switch (source)
            {
                case double d: value = d; return true;
                case int i: value = i; return true;
                case float f: value = f; return true;
                case long l: value = l; return true;
                case bool b: value = b ? 1 : 0; return true;
                case string s: return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
            return false;
        }

        /// <summary>A number, flag or text handed out as the type a component asks for.</summary>
        public static bool FromValue<Q>(object value, out Q target)
        {
            target = default;
            if (value is Q q) { target = q; return true; }
            try
            {
                var type = Nullable.GetUnderlyingType(typeof(Q)) ?? typeof(Q);
                if (type == typeof(string)) { target = (Q)(object)Convert.ToString(value, CultureInfo.InvariantCulture); return true; }
                if (type == typeof(bool) && value is string s) { target = (Q)(object)bool.Parse(s.Trim()); return true; }
                if (type == typeof(int) && ToDouble(value, out var d)) { target = (Q)(object)(int)Math.Round(d); return true; }
                if (type.IsPrimitive && value is IConvertible) { target = (Q)Convert.ChangeType(value, type, CultureInfo.InvariantCulture); return true; }
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            catch (OverflowException) { }
            return false;
        }

        /// <summary>Wraps a plain value in the goo Grasshopper uses for it.</summary>
        public static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case int i: return new GH_Integer(i);
                case long l: return new GH_Integer((int)l);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Brep b: return new GH_Brep(b);
                case Vector3d v: return new GH_Vector(v);
                case Plane pl: return new GH_Plane(pl);
                case Mesh m: return new GH_Mesh(m);
                case Color c: return new GH_Colour(c);
            }
            var curve = new GH_Curve();
            if (curve.CastFrom(value)) return curve;
            return new GH_ObjectWrapper(value);
        }

        /// <summary>Hands out a goo as the type a component asks for: the goo itself, its value, or a cast.</summary>
        public static bool CastGoo<Q>(IGH_Goo goo, out Q target)
        {
            target = default;
            if (goo == null) return false;
            if (goo is Q same) { target = same; return true; }
            if (goo.CastTo(out target)) return true;
            var value = goo.ScriptVariable();
            if (value is Q plain) { target = plain; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)) && !typeof(Q).IsAbstract && !typeof(Q).IsInterface)
            {
                var made = (IGH_Goo)Activator.CreateInstance(typeof(Q));
                if (made.CastFrom(goo) || made.CastFrom(value)) { target = (Q)made; return true; }
                return false;
            }
            var wrapped = ToGoo(value);
            return wrapped != null && wrapped.GetType() != goo.GetType() && wrapped.CastTo(out target);
        }
    }
}
