// Stand-in for the GH_IO serialization of the Grasshopper host: a dictionary-backed chunk that round-trips.
using System;
using System.Collections.Generic;

namespace GH_IO { }

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetInt32(string name, int value);
        void SetBoolean(string name, bool value);
        void SetDouble(string name, double value);
        void SetString(string name, string value);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        int GetInt32(string name);
        bool GetBoolean(string name);
        double GetDouble(string name);
        string GetString(string name);
        bool TryGetInt32(string name, ref int value);
        bool TryGetBoolean(string name, ref bool value);
        bool TryGetString(string name, ref string value);
    }

    /// <summary>A chunk of named items; Write fills it, Read takes the same items back.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> m_items = new Dictionary<string, object>();

        public GH_LooseChunk(string name) { Name = name; }
        public string Name { get; }
        public int ItemCount => m_items.Count;

        public void SetInt32(string name, int value) => m_items[name] = value;
        public void SetBoolean(string name, bool value) => m_items[name] = value;
        public void SetDouble(string name, double value) => m_items[name] = value;
        public void SetString(string name, string value) => m_items[name] = value;

        public bool ItemExists(string name) => m_items.ContainsKey(name);
        public int GetInt32(string name) => Get<int>(name);
        public bool GetBoolean(string name) => Get<bool>(name);
        public double GetDouble(string name) => Get<double>(name);
        public string GetString(string name) => Get<string>(name);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, ref value);
        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, ref value);
        public bool TryGetString(string name, ref string value) => TryGet(name, ref value);

        private T Get<T>(string name)
        {
            if (!m_items.TryGetValue(name, out var v)) throw new KeyNotFoundException("Item '" + name + "' does not exist in chunk " + Name);
            return (T)v;
        }

        private bool TryGet<T>(string name, ref T value)
        {
            if (!(m_items.TryGetValue(name, out var v) && v is T t)) return false;
            value = t;
            return true;
        }
    }
}
