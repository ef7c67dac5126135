// Stand-in for the Grasshopper host: components, their parameter managers, and the solve that runs SolveInstance per iteration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract partial class GH_Component : GH_ActiveObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(new GH_InstanceDescription(name, nickname, description, category, subCategory))
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        /// <summary>The document's absolute tolerance (the stand-in Rhino document's).</summary>
        public static double DocumentTolerance() => Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        internal void AddParam(IGH_Param param, bool input)
        {
            ((IGH_OwnedParam)param).OwnerComponent = this;
            (input ? Params.Input : Params.Output).Add(param);
        }

        internal override void ExpireDownStreamObjects()
        {
            Expired = true;
            foreach (var p in Params.Output)
                foreach (var r in p.Recipients)
                    if (r is GH_DocumentObject d) d.ExpireDownStreamObjects();
        }

        /// <summary>
        /// Collects every input, stops with a warning when a required input has no data, then runs
        /// SolveInstance once per iteration: branches matched longest-list, and within a branch the
        /// items of item inputs matched longest-list.
        /// </summary>
        public void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Output) p.ClearData();
            foreach (var p in Params.Input)
            {
                var param = (GH_ActiveObject)p;
                param.ClearRuntimeMessages();
                p.CollectData();
                // An input's conversion errors show on its component, as the host shows them.
                foreach (var m in param.RuntimeMessages(GH_RuntimeMessageLevel.Error)) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, m);
            }
            Expired = false;

            bool missing = false;
            foreach (var p in Params.Input)
            {
                if (!p.Optional && p.VolatileData.IsEmpty)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                    missing = true;
                }
            }
            if (missing) return;

            BeforeSolveInstance();
            var branched = Params.Input.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            int branchCount = Math.Max(1, branched.Select(p => p.VolatileData.PathCount).DefaultIfEmpty(1).Max());
            int iteration = 0;
            for (int b = 0; b < branchCount; b++)
            {
                var branches = new IList[Params.Input.Count];
                for (int i = 0; i < Params.Input.Count; i++)
                {
                    var data = Params.Input[i].VolatileData;
                    branches[i] = data.PathCount == 0 ? new List<IGH_Goo>() : data.get_Branch(data.Paths[Math.Min(b, data.PathCount - 1)]);
                }
                var driver = branched.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault()?.VolatileData;
                var path = driver == null || driver.PathCount == 0 ? new GH_Path(0) : driver.Paths[Math.Min(b, driver.PathCount - 1)];

                int itemCount = Math.Max(1, Params.Input.Select((p, i) => p.Access == GH_ParamAccess.item ? branches[i].Count : 1).DefaultIfEmpty(1).Max());
                for (int k = 0; k < itemCount; k++)
                {
                    var access = new GH_DataAccess(this, branches, k, iteration++, itemCount > 1 ? path.AppendElement(k) : path, path);
                    try
                    {
                        SolveInstance(access);
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                    }
                }
            }
            AfterSolveInstance();
        }

        public abstract class GH_ParamManager
        {
            protected readonly GH_Component m_owner;
            private readonly bool m_input;

            protected GH_ParamManager(GH_Component owner, bool input) { m_owner = owner; m_input = input; }

            private List<IGH_Param> List => m_input ? m_owner.Params.Input : m_owner.Params.Output;
            public IGH_Param this[int index] => List[index];
            public int ParamCount => List.Count;

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                m_owner.AddParam(param, m_input);
                return List.Count - 1;
            }

            protected int Add<P>(string name, string nickname, string description, GH_ParamAccess access, object[] defaults) where P : IGH_Param, new()
            {
                var param = new P();
                if (defaults != null)
                {
                    ((IGH_OwnedParam)param).SetDefault(defaults);
                    // A default also marks the input optional in this stub. Grasshopper stores the
                    // default as the parameter's persistent data and leaves Optional unset.
                    param.Optional = true;
                }
                return AddParameter(param, name, nickname, description, access);
            }
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            public GH_InputParamManager(GH_Component owner) : base(owner, true) { }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Number>(name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add<Param_Number>(name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Integer>(name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add<Param_Integer>(name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Boolean>(name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add<Param_Boolean>(name, nickname, description, access, new object[] { @default });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_String>(name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add<Param_String>(name, nickname, description, access, new object[] { @default });
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Point>(name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add<Param_Point>(name, nickname, description, access, new object[] { @default });
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Curve>(name, nickname, description, access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Brep>(name, nickname, description, access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_GenericObject>(name, nickname, description, access, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Vector>(name, nickname, description, access, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add<Param_Vector>(name, nickname, description, access, new object[] { @default });
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Plane>(name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add<Param_Plane>(name, nickname, description, access, new object[] { @default });
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Line>(name, nickname, description, access, null);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Mesh>(name, nickname, description, access, null);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Surface>(name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Geometry>(name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Colour>(name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) => Add<Param_Colour>(name, nickname, description, access, new object[] { @default });
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            public GH_OutputParamManager(GH_Component owner) : base(owner, false) { }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Number>(name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Integer>(name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Boolean>(name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_String>(name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Point>(name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Curve>(name, nickname, description, access, null);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Brep>(name, nickname, description, access, null);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_GenericObject>(name, nickname, description, access, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Vector>(name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Plane>(name, nickname, description, access, null);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Line>(name, nickname, description, access, null);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Mesh>(name, nickname, description, access, null);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Surface>(name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Geometry>(name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Colour>(name, nickname, description, access, null);
            public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Box>(name, nickname, description, access, null);
            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) => Add<Param_Rectangle>(name, nickname, description, access, null);
        }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetData(string paramName, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataList(string paramName, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
    }

    /// <summary>One iteration's view of the inputs, and the place its outputs go.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_component;
        private readonly IList[] m_branches;
        private readonly int m_item;
        private readonly GH_Path m_listPath;
        private readonly GH_Path m_itemPath;

        public GH_DataAccess(GH_Component component, IList[] branches, int item, int iteration, GH_Path listPath, GH_Path itemPath)
        {
            m_component = component; m_branches = branches; m_item = item; Iteration = iteration; m_listPath = listPath; m_itemPath = itemPath;
        }

        public int Iteration { get; }

        private int InputIndex(string name) => m_component.Params.Input.FindIndex(p => p.Name == name || p.NickName == name);
        private int OutputIndex(string name) => m_component.Params.Output.FindIndex(p => p.Name == name || p.NickName == name);

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= m_branches.Length) return false;
            var branch = m_branches[index];
            if (branch.Count == 0) return false;
            var goo = (IGH_Goo)branch[Math.Min(m_item, branch.Count - 1)];
            if (goo == null) return false;
            if (GH_Convert.CastGoo(goo, out T value)) { destination = value; return true; }
            m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {goo.TypeName} » {typeof(T).Name}");
            return false;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(InputIndex(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= m_branches.Length) return false;
            var branch = m_branches[index];
            if (branch.Count == 0) return false;
            foreach (IGH_Goo goo in branch)
            {
                if (goo == null) { list.Add(default); continue; }
                if (GH_Convert.CastGoo(goo, out T value)) list.Add(value);
                else m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {goo.TypeName} » {typeof(T).Name}");
            }
            return true;
        }

        public bool GetDataList<T>(string name, List<T> list) => GetDataList(InputIndex(name), list);

        public bool SetData(int paramIndex, object data)
        {
            if (paramIndex < 0 || paramIndex >= m_component.Params.Output.Count) return false;
            var p = m_component.Params.Output[paramIndex];
            p.AddVolatile(data, p.Access == GH_ParamAccess.item ? m_itemPath : m_listPath);
            return true;
        }

        public bool SetData(string paramName, object data) => SetData(OutputIndex(paramName), data);

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (paramIndex < 0 || paramIndex >= m_component.Params.Output.Count) return false;
            var p = m_component.Params.Output[paramIndex];
            foreach (var item in data ?? new object[0]) p.AddVolatile(item, m_listPath);
            return true;
        }

        public bool SetDataList(string paramName, IEnumerable data) => SetDataList(OutputIndex(paramName), data);

        /// <summary>Puts a whole tree into an output, keeping its paths.</summary>
        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            if (paramIndex < 0 || paramIndex >= m_component.Params.Output.Count || tree == null) return false;
            var p = m_component.Params.Output[paramIndex];
            foreach (var path in tree.Paths)
                foreach (var item in tree.get_Branch(path)) p.AddVolatile(item, path);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_DataTree tree) => SetDataTree(paramIndex, tree?.ToStructure());

        /// <summary>The whole tree of a tree-access input, each item cast to T.</summary>
        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= m_component.Params.Input.Count) return false;
            var data = m_component.Params.Input[index].VolatileData;
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (IGH_Goo goo in data.get_Branch(path))
                    branch.Add(GH_Convert.CastGoo(goo, out T value) ? value : default);
            }
            return true;
        }
    }
}
