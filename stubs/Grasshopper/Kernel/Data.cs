// Stand-in for the Grasshopper host: data paths and trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }
        public int[] Indices { get; }
        public int Length => Indices.Length;
        public GH_Path AppendElement(int index) => new GH_Path(Indices.Concat(new[] { index }).ToArray());
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
        public override bool Equals(object obj) => obj is GH_Path p && p.Indices.SequenceEqual(Indices);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>Branches of items, each under a path, kept in path order.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> m_branches = new SortedDictionary<GH_Path, List<T>>();

        public int PathCount => m_branches.Count;
        public int DataCount => m_branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => m_branches.Keys.ToList();
        public IList<List<T>> Branches => m_branches.Values.ToList();

        public void Clear() => m_branches.Clear();
        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_branches.TryGetValue(path, out var branch)) m_branches[path] = branch = new List<T>();
            return branch;
        }
        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public List<T> get_Branch(int index) => m_branches.Values.ElementAt(index);
        public List<T> get_Branch(GH_Path path) => m_branches.TryGetValue(path, out var b) ? b : null;
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        public List<T> FlattenData() => m_branches.Values.SelectMany(b => b).ToList();
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => FlattenData().Cast<IGH_Goo>().Where(g => !skipNulls || g != null);
    }
}
