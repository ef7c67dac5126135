// Stand-in for the Grasshopper host: parameters, which collect data from their sources or their own persistent data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        Type Type { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveAllSources();
        void ClearData();
        void CollectData();
        /// <summary>Stand-in plumbing: puts a value, wrapped as this parameter's goo, into its volatile data.</summary>
        IGH_Goo AddVolatile(object value, GH_Path path);
    }

    /// <summary>Stand-in plumbing between a component and the parameters it registers.</summary>
    internal interface IGH_OwnedParam
    {
        GH_Component OwnerComponent { get; set; }
        void SetDefault(object[] values);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_OwnedParam where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        private readonly List<IGH_Param> m_recipients = new List<IGH_Param>();
        protected GH_Structure<T> m_data = new GH_Structure<T>();

        protected GH_Param(GH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(GH_InstanceDescription tag, GH_ParamAccess access) : base(tag) { Access = access; }
        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : this(new GH_InstanceDescription(name, nickname, description, category, subcategory), access) { }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public Type Type => typeof(T);
        public IList<IGH_Param> Sources => m_sources;
        public IList<IGH_Param> Recipients => m_recipients;
        public int SourceCount => m_sources.Count;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        /// <summary>The component that owns this parameter; null for a parameter standing alone on the canvas.</summary>
        internal GH_Component OwnerComponent { get; set; }
        GH_Component IGH_OwnedParam.OwnerComponent { get => OwnerComponent; set => OwnerComponent = value; }
        void IGH_OwnedParam.SetDefault(object[] values) => SetDefault(values);
        internal virtual void SetDefault(object[] values) { }

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this);

        public void AddSource(IGH_Param source)
        {
            m_sources.Add(source);
            source.Recipients.Add(this);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var s in m_sources) s.Recipients.Remove(this);
            m_sources.Clear();
        }

        public override void ExpireSolution(bool recompute)
        {
            if (OwnerComponent != null) OwnerComponent.ExpireSolution(recompute);
            else base.ExpireSolution(recompute);
        }

        internal override void ExpireDownStreamObjects()
        {
            if (Expired && OwnerComponent == null) return;
            Expired = true;
            foreach (var r in m_recipients)
            {
                if (r is GH_DocumentObject d) d.ExpireDownStreamObjects();
            }
            // An expired input expires its component, and so what lies downstream of it.
            if (OwnerComponent != null && !OwnerComponent.Expired && OwnerComponent.Params.Input.Contains(this)) OwnerComponent.ExpireDownStreamObjects();
        }

        public void ClearData() => m_data.Clear();

        /// <summary>
        /// Branches and their paths are copied exactly as they arrive. Grasshopper's flatten,
        /// graft, simplify and reverse settings have no counterpart here, so incoming data always
        /// keeps its tree shape.
        /// </summary>
        public virtual void CollectData()
        {
            m_data.Clear();
            foreach (var source in m_sources)
            {
                foreach (var path in source.VolatileData.Paths)
                {
                    var branch = m_data.EnsurePath(path);
                    foreach (IGH_Goo goo in source.VolatileData.get_Branch(path))
                        branch.Add(ConvertInput(goo));
                }
            }
        }

        protected virtual T InstantiateT() => (T)Activator.CreateInstance(typeof(T));

        /// <summary>Turns incoming goo into this parameter's goo, as the host does on every wire.</summary>
        protected virtual T ConvertInput(IGH_Goo goo)
        {
            if (goo == null || goo is T) return goo as T;
            var t = InstantiateT();
            if (t.CastFrom(goo) || t.CastFrom(goo.ScriptVariable())) return t;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ConversionFailed(goo.TypeName));
            return null;
        }

        protected string ConversionFailed(string from) => $"Data conversion failed from {from} to {InstantiateT().TypeName}";

        /// <summary>Turns a value a component sets into this parameter's goo.</summary>
        protected virtual T ConvertOutput(object value)
        {
            if (value == null || value is T) return value as T;
            var t = InstantiateT();
            if (t.CastFrom(value)) return t;
            var goo = GH_Convert.ToGoo(value);
            if (goo is T same) return same;
            if (t.CastFrom(goo)) return t;
            throw new InvalidCastException($"{value.GetType().Name} cannot be stored in a {t.TypeName} parameter");
        }

        public IGH_Goo AddVolatile(object value, GH_Path path)
        {
            var goo = ConvertOutput(value);
            m_data.Append(goo, path);
            return goo;
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> m_persistent = new GH_Structure<T>();
        private string m_conversionError; // a value that could not be stored: kept out, reported on every solution

        protected GH_PersistentParam(GH_InstanceDescription tag) : base(tag) { }
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(new GH_InstanceDescription(name, nickname, description, category, subcategory)) { }

        public GH_Structure<T> PersistentData => m_persistent;
        public int PersistentDataCount => m_persistent.DataCount;

        internal override void SetDefault(object[] values) => SetPersistentData(values);

        public void SetPersistentData(params object[] values)
        {
            m_persistent.Clear();
            m_conversionError = null;
            foreach (var v in values)
            {
                try { m_persistent.Append(ConvertOutput(v)); }
                catch (InvalidCastException) { m_conversionError = ConversionFailed(GH_Convert.ToGoo(v)?.TypeName ?? v.GetType().Name); }
            }
        }

        public override void CollectData()
        {
            if (SourceCount > 0) { base.CollectData(); return; }
            m_data.Clear();
            if (m_conversionError != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, m_conversionError);
            foreach (var path in m_persistent.Paths)
                m_data.AppendRange(m_persistent.get_Branch(path).Select(g => (T)g?.Duplicate()), path);
        }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);

        /// <summary>The host's menu: the parameter's items, then "Set one" and "Set Multiple", which prompt and store what the prompt gives.</summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            string type = InstantiateT().TypeName;
            Menu_AppendItem(menu, "Set one " + type, (s, e) =>
            {
                T value = null;
                if (Prompt_Singular(ref value) == GH_GetterResult.success) { SetPersistentData(value); ExpireSolution(true); }
            });
            Menu_AppendItem(menu, "Set Multiple " + type + "s", (s, e) =>
            {
                var values = new List<T>();
                if (Prompt_Plural(ref values) == GH_GetterResult.success) { SetPersistentData(values.ToArray()); ExpireSolution(true); }
            });
            return true;
        }
    }
}
