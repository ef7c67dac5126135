// Stand-in for the Grasshopper host: the component server that loads a plug-in assembly and the application-wide instances.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; } = new GH_Canvas();
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        /// <summary>
        /// In this stub this only increments the stub canvas's regen count and nothing is drawn,
        /// unlike the Grasshopper host, which redraws the active canvas.
        /// </summary>
        public static void RedrawCanvas() => ActiveCanvas.Refresh();
    }
}

namespace Grasshopper.Kernel
{
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string Version => null;
        public virtual string AssemblyVersion => null;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    /// <summary>An object type a plug-in registers: what it is called and how to make one.</summary>
    public class GH_ObjectProxy
    {
        internal GH_ObjectProxy(Type type, IGH_DocumentObject sample) { Type = type; Desc = sample; Guid = sample.ComponentGuid; Exposure = sample.Exposure; }
        public Type Type { get; }
        public IGH_DocumentObject Desc { get; }
        public Guid Guid { get; }
        public GH_Exposure Exposure { get; }
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    public class GH_ComponentServer
    {
        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();
        public List<GH_ObjectProxy> ObjectProxies { get; } = new List<GH_ObjectProxy>();
        public Dictionary<string, Bitmap> CategoryIcons { get; } = new Dictionary<string, Bitmap>();
        public Dictionary<string, string> CategoryShortNames { get; } = new Dictionary<string, string>();
        public Dictionary<string, char> CategorySymbolNames { get; } = new Dictionary<string, char>();
        public List<string> LoadErrors { get; } = new List<string>();

        public void AddCategoryIcon(string category, Bitmap icon) => CategoryIcons[category] = icon;
        public void AddCategoryShortName(string category, string shortName) => CategoryShortNames[category] = shortName;
        public void AddCategorySymbolName(string category, char symbol) => CategorySymbolNames[category] = symbol;

        /// <summary>
        /// Loads a plug-in as the host does: its assembly info, every priority loader, then every
        /// public object type with a parameterless constructor. A second object with a GUID already
        /// registered is refused.
        /// </summary>
        public bool LoadAssembly(Assembly assembly)
        {
            var types = assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
                Libraries.Add((GH_AssemblyInfo)Activator.CreateInstance(t));
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
            {
                if (((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad() == GH_LoadingInstruction.Abort) return false;
            }
            foreach (var t in types.Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t)))
            {
                try
                {
                    var sample = (IGH_DocumentObject)Activator.CreateInstance(t);
                    if (ObjectProxies.Any(p => p.Guid == sample.ComponentGuid))
                        LoadErrors.Add($"{t.FullName}: an object with GUID {sample.ComponentGuid} is already loaded");
                    else
                        ObjectProxies.Add(new GH_ObjectProxy(t, sample));
                }
                catch (Exception ex)
                {
                    LoadErrors.Add($"{t.FullName}: {(ex.InnerException ?? ex).Message}");
                }
            }
            return true;
        }

        public GH_ObjectProxy FindObjectByName(string name, bool ignoreCase, bool searchNickname)
        {
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return ObjectProxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, cmp))
                ?? (searchNickname ? ObjectProxies.FirstOrDefault(p => string.Equals(p.Desc.NickName, name, cmp)) : null);
        }
    }
}
