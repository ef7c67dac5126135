// Stand-in for the Grasshopper host: DataTree<T>, the plain-value tree that scripts and components fill.
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public interface IGH_DataTree
    {
        IGH_Structure ToStructure();
    }
}

namespace Grasshopper
{
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedDictionary<GH_Path, List<T>> m_branches = new SortedDictionary<GH_Path, List<T>>();

        public int BranchCount => m_branches.Count;
        public int DataCount => m_branches.Values.Sum(b => b.Count);
        public IList<GH_Path> Paths => m_branches.Keys.ToList();
        public IList<List<T>> Branches => m_branches.Values.ToList();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_branches.TryGetValue(path, out var branch)) m_branches[path] = branch = new List<T>();
            return branch;
        }
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public List<T> Branch(GH_Path path) => m_branches.TryGetValue(path, out var b) ? b : null;
        public List<T> AllData() => m_branches.Values.SelectMany(b => b).ToList();

        public IGH_Structure ToStructure()
        {
            var tree = new GH_Structure<IGH_Goo>();
            foreach (var kv in m_branches) tree.AppendRange(kv.Value.Select(v => GH_Convert.ToGoo(v)), kv.Key);
            return tree;
        }
    }
}
